// Stand-in for Android's main thread message queue: one looper thread with a SynchronizationContext.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Android.Host
{
    public sealed class MainLoop : SynchronizationContext
    {
        sealed class Item { public long Due, Seq; public Action Action; public object Token; }

        static readonly Lazy<MainLoop> _instance = new Lazy<MainLoop>(() => new MainLoop());
        public static MainLoop Instance => _instance.Value;

        readonly object _lock = new object();
        readonly List<Item> _items = new List<Item>();
        readonly Stopwatch _clock = Stopwatch.StartNew();
        readonly List<Exception> _errors = new List<Exception>();
        readonly Thread _thread;
        long _seq;
        int _running, _asyncVoid;

        MainLoop()
        {
            HttpTracker.Install();
            _thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            _thread.Start();
        }

        public bool IsMainThread => Thread.CurrentThread == _thread;
        long Now => _clock.ElapsedMilliseconds;

        public void Enqueue(Action action, long delayMillis = 0, object token = null)
        {
            lock (_lock)
            {
                var item = new Item { Due = Now + Math.Max(0, delayMillis), Seq = ++_seq, Action = action, Token = token ?? action };
                int i = _items.Count;
                while (i > 0 && (_items[i - 1].Due > item.Due)) i--;
                _items.Insert(i, item);
                Monitor.PulseAll(_lock);
            }
        }


        public void Remove(object token) { lock (_lock) _items.RemoveAll(i => token == null || Equals(i.Token, token)); }
        public void Clear() { lock (_lock) { _items.Clear(); _errors.Clear(); _asyncVoid = 0; _operations.Pending.Clear(); } }

        public override void Post(SendOrPostCallback d, object state) => Enqueue(() => d(state));
        public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));
        public override SynchronizationContext CreateCopy() => this;
        public override void OperationStarted() => Interlocked.Increment(ref _asyncVoid);
        public override void OperationCompleted() => Interlocked.Decrement(ref _asyncVoid);

        // Work the main thread starts (Task.Run, pool items, timers, continuations) carries this value in its
        // execution context: a pool thread running such work counts as busy until it returns to the pool.
        static readonly AsyncLocal<object> _appFlow = new AsyncLocal<object>(OnFlowChanged);
        [ThreadStatic] static bool _countedThread;
        static int _busyThreads;

        static void OnFlowChanged(AsyncLocalValueChangedArgs<object> e)
        {
            if (!e.ThreadContextChanged || Thread.CurrentThread.Name == "main") return;
            if (e.CurrentValue != null && !_countedThread) { _countedThread = true; Interlocked.Increment(ref _busyThreads); }
            else if (e.CurrentValue == null && _countedThread) { _countedThread = false; Interlocked.Decrement(ref _busyThreads); }
        }

        // Async operations the app's flow starts (async methods waiting at an await, Task.Delay), from the runtime's task
        // events: pending until they end, e.g. an HTTP response body still being read. The app's own async methods may
        // await the user (a dialog's answer); library ones (System.*, stand-ins) finish by themselves.
        sealed class Operations : EventListener
        {
            public readonly ConcurrentDictionary<int, (string Name, bool App)> Pending = new ConcurrentDictionary<int, (string, bool)>();
            static readonly Assembly Stubs = typeof(MainLoop).Assembly;

            protected override void OnEventSourceCreated(EventSource source)
            {
                if (source.Name == "System.Threading.Tasks.TplEventSource") EnableEvents(source, EventLevel.Informational, (EventKeywords)8); // AsyncCausalityOperation
            }

            protected override void OnEventWritten(EventWrittenEventArgs e)
            {
                if (e.EventName == "TraceOperationEnd" && e.Payload[0] is int done) Pending.TryRemove(done, out _);
                else if (e.EventName == "TraceOperationBegin" && _appFlow.Value != null && e.Payload[0] is int id) { var name = (string)e.Payload[1]; Pending[id] = (name, name.StartsWith("Async: ") && IsAppCode()); }
            }

            // The async method that is suspending: the first state machine's MoveNext on the stack.
            static bool IsAppCode()
            {
                foreach (var f in new StackTrace(2, false).GetFrames())
                {
                    var t = f.GetMethod()?.DeclaringType;
                    if (t == null || f.GetMethod().Name != "MoveNext" || !typeof(IAsyncStateMachine).IsAssignableFrom(t)) continue;
                    var a = t.Assembly;
                    return a != Stubs && !a.GetName().Name.StartsWith("System") && !a.GetName().Name.StartsWith("Microsoft");
                }
                return false;
            }

            public int Count(bool includeApp) => includeApp ? Pending.Count : Pending.Values.Count(o => !o.App);
        }

        static readonly Operations _operations = new Operations();

        void Loop()
        {
            SetSynchronizationContext(this);
            _appFlow.Value = this;
            while (true)
            {
                Item next;
                lock (_lock)
                {
                    while (_items.Count == 0 || _items[0].Due > Now)
                        Monitor.Wait(_lock, _items.Count == 0 ? 1000 : (int)Math.Max(1, _items[0].Due - Now));
                    next = _items[0];
                    _items.RemoveAt(0);
                    _running = 1;
                }
                try { next.Action(); }
                catch (Exception e) { lock (_lock) _errors.Add(e); Console.Error.WriteLine("[main] " + e); }
                finally { lock (_lock) { _running = 0; Monitor.PulseAll(_lock); } }
            }
        }

        /// <summary>Runs the action on the main thread and waits for it.</summary>
        public void Invoke(Action action) => Invoke<object>(() => { action(); return null; });

        public T Invoke<T>(Func<T> func)
        {
            if (IsMainThread) return func();
            T result = default;
            Exception error = null;
            var done = new ManualResetEventSlim();
            Enqueue(() => { try { result = func(); } catch (Exception e) { error = e; } finally { done.Set(); } });
            if (!done.Wait(TimeSpan.FromMinutes(2))) throw new TimeoutException("The main thread did not run the call within 2 minutes (blocked?)");
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
            return result;
        }

        /// <summary>True while the app waits for the user (an open dialog): pending async handlers then don't count as work.</summary>
        public Func<bool> WaitingForUser { get; set; }
        /// <summary>True while the app shows that it is working (a progress dialog): counts as pending work.</summary>
        public Func<bool> ShowingProgress { get; set; }

        // Pool items queued (not yet started) count too: an item the app queued carries its flow only once it runs.
        bool Busy(long deadline)
        {
            bool user = WaitingForUser?.Invoke() ?? false;
            return _running != 0 || HttpTracker.InFlight > 0 || Volatile.Read(ref _busyThreads) > 0 || (ShowingProgress?.Invoke() ?? false)
                || (Volatile.Read(ref _asyncVoid) > 0 && !user) || _operations.Count(!user) > 0 || ThreadPool.PendingWorkItemCount > 0
                || (_items.Count > 0 && _items[0].Due <= deadline);
        }

        /// <summary>Pumps until nothing is queued (or due before the limit) and no app work is pending. False on timeout.</summary>
        public bool RunUntilIdle(TimeSpan limit)
        {
            if (IsMainThread) throw new InvalidOperationException("RunUntilIdle can't be called on the main thread.");
            long deadline = Now + (long)limit.TotalMilliseconds;
            bool idle = false;
            while (Now < deadline)
            {
                bool busy;
                lock (_lock)
                {
                    busy = Busy(deadline);
                    if (busy) Monitor.Wait(_lock, 20);
                }
                if (busy) continue;
                // Look again a moment later: a pool thread that just took an item may not have entered its flow yet.
                Thread.Sleep(15);
                lock (_lock) if (!Busy(deadline)) { idle = true; break; }
            }
            ThrowErrors();
            return idle;
        }

        /// <summary>After the app's process ended: waits until the work its threads still do (pool items, HTTP calls, library awaits) is over.</summary>
        public bool Drain(TimeSpan limit)
        {
            long deadline = Now + (long)limit.TotalMilliseconds;
            while (_running != 0 || HttpTracker.InFlight > 0 || Volatile.Read(ref _busyThreads) > 0 || _operations.Count(false) > 0 || ThreadPool.PendingWorkItemCount > 0)
            {
                if (Now >= deadline) return false;
                Thread.Sleep(5);
            }
            return true;
        }

        public void ThrowErrors()
        {
            Exception first = null;
            lock (_lock) { if (_errors.Count > 0) { first = _errors[0]; _errors.Clear(); } }
            if (first != null) ExceptionDispatchInfo.Capture(first).Throw();
        }
    }

    /// <summary>Counts the app's outgoing HTTP requests (through HttpClient's diagnostic events).</summary>
    static class HttpTracker
    {
        static int _inFlight;
        public static int InFlight => Volatile.Read(ref _inFlight);

        sealed class Observer<T> : IObserver<T>
        {
            readonly Action<T> _next;
            public Observer(Action<T> next) { _next = next; }
            public void OnCompleted() { }
            public void OnError(Exception error) { }
            public void OnNext(T value) => _next(value);
        }

        public static void Install()
        {
            DiagnosticListener.AllListeners.Subscribe(new Observer<DiagnosticListener>(listener =>
            {
                if (listener.Name != "HttpHandlerDiagnosticListener") return;
                listener.Subscribe(new Observer<KeyValuePair<string, object>>(e =>
                {
                    if (e.Key == "System.Net.Http.Request") Interlocked.Increment(ref _inFlight);
                    else if (e.Key == "System.Net.Http.Response") Interlocked.Decrement(ref _inFlight);
                }), name => name == "System.Net.Http.Request" || name == "System.Net.Http.Response");
            }));
        }
    }
}
