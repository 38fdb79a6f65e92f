// Stand-in for the Android system around the app: starts it from its manifest, keeps the back stack, dialogs and toasts,
// and takes the user's input (type, click, check, select, item, menu, dialog, back) and draws the screen as text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace Android.Host
{
    /// <summary>Device state the host holds (connectivity, wifi networks around).</summary>
    public static class Device
    {
        public static bool Connected { get; set; } = true;
        public static List<string> WifiNetworks { get; } = new List<string> { "HomeWifi" };
        /// <summary>Where the device is (location services on, at these coordinates).</summary>
        public static bool LocationEnabled { get; set; } = true;
        public static double Latitude { get; set; } = 37.7749;
        public static double Longitude { get; set; } = -122.4194;
        /// <summary>The image the camera takes and the gallery offers; a blank image when not set.</summary>
        public static string PhotoPath { get; set; }
        public static string Photo()
        {
            if (PhotoPath != null && File.Exists(PhotoPath)) return PhotoPath;
            var p = Path.Combine(AndroidHost.DataFolder, "photo.png");
            if (!File.Exists(p))
            {
                Directory.CreateDirectory(AndroidHost.DataFolder);
                File.WriteAllBytes(p, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg=="));
            }
            return p;
        }
    }

    public sealed class AndroidHost
    {
        static string _dataFolder;
        readonly List<Activity> _stack = new List<Activity>();
        readonly List<Dialog> _dialogs = new List<Dialog>();
        int _pendingLaunches;
        readonly List<(BroadcastReceiver receiver, IntentFilter filter)> _receivers = new List<(BroadcastReceiver, IntentFilter)>();

        public static AndroidHost Current { get; private set; }

        /// <summary>Where files and shared preferences go: $ANDROID_HOST_DATA, else a folder under the system temp dir.</summary>
        public static string DataFolder
        {
            get => _dataFolder ??= Environment.GetEnvironmentVariable("ANDROID_HOST_DATA") is string s && s.Length > 0 ? s : Path.Combine(Path.GetTempPath(), "android-host-data");
            set { _dataFolder = value; SharedPreferences.Reset(); }
        }

        public Manifest Manifest { get; private set; }
        public Assembly AppAssembly { get; private set; }
        public string PackageName => Manifest?.Package;
        public Application Application { get; private set; }
        /// <summary>How long each command waits for the app to settle.</summary>
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);
        public string LastToast { get; set; }
        /// <summary>Intents no activity of the app takes (browser, dialer, store...), in order.</summary>
        public List<Intent> ExternalIntents { get; } = new List<Intent>();
        /// <summary>The intent another app took during the last command (a file viewer, browser, dialer ...), shown on the screen.</summary>
        public Intent LastExternal { get; private set; }

        public IReadOnlyList<Activity> Activities { get { lock (_stack) return _stack.ToList(); } }
        public Activity CurrentActivity { get { lock (_stack) return _stack.LastOrDefault(a => !a.IsFinishing) ?? _stack.LastOrDefault(); } }
        Activity Top { get { lock (_stack) return _stack.LastOrDefault(); } }
        public IReadOnlyList<Dialog> Dialogs { get { lock (_dialogs) return _dialogs.Where(Visible).ToList(); } }
        public Dialog CurrentDialog => Dialogs.LastOrDefault();
        bool Visible(Dialog d) => !(d.OwnerActivity is Activity a) || a == CurrentActivity;

        // ---- Start ----

        /// <summary>Starts the app: reads the manifest, loads the resources (default: Resources next to the manifest's folder),
        /// creates the application, then the launcher activity (or, with a link, the activity taking the link), and runs until idle.</summary>
        public static AndroidHost Start(string manifestPath, Assembly appAssembly, string resourcesDir = null, Intent launchIntent = null)
        {
            // The device's locale.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = new System.Globalization.CultureInfo("en-US");
            var loop = MainLoop.Instance;
            Current?.Kill();
            loop.Clear();
            SharedPreferences.Reset();
            var host = new AndroidHost { Manifest = Manifest.Load(manifestPath), AppAssembly = appAssembly };
            _typeCache.Clear();
            Current = host;
            loop.WaitingForUser = () => host.Dialogs.Any(d => !(d is ProgressDialog));
            loop.ShowingProgress = () => host.Dialogs.LastOrDefault() is ProgressDialog; // a question shown over a progress waits for the user
            resourcesDir ??= Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(manifestPath))), "Resources");
            ResourceTable.Load(appAssembly, resourcesDir);
            loop.Invoke(() =>
            {
                var appType = FindType(host.Manifest.ApplicationName, typeof(Application))
                    ?? appAssembly.GetTypes().FirstOrDefault(t => typeof(Application).IsAssignableFrom(t) && !t.IsAbstract)
                    ?? typeof(Application);
                host.Application = (Application)Activator.CreateInstance(appType);
                Application.Current = host.Application;
                host.Application.OnCreate();
                host.StartActivity(host.Application, launchIntent ?? host.LauncherIntent(), -1, null);
            });
            host.Settle();
            return host;
        }

        /// <summary>Starts the app from a deep link: the Branch stand-in hands these parameters to the activity taking links.</summary>
        public static AndroidHost StartWithLink(string manifestPath, Assembly appAssembly, IDictionary<string, object> linkParameters, string resourcesDir = null)
        {
            BranchXamarinSDK.BranchAndroid.LinkParameters = linkParameters;
            return Start(manifestPath, appAssembly, resourcesDir, LinkIntent(Manifest.Load(manifestPath)));
        }

        /// <summary>Opens a deep link while the app runs.</summary>
        public void OpenLink(IDictionary<string, object> linkParameters)
        {
            BranchXamarinSDK.BranchAndroid.LinkParameters = linkParameters;
            var intent = LinkIntent(Manifest);
            intent.AddFlags(ActivityFlags.NewTask);
            Run(() => StartActivity(Application, intent, -1, null));
        }

        static Intent LinkIntent(Manifest m)
        {
            var f = m.Activities.SelectMany(a => a.Filters).FirstOrDefault(x => x.Actions.Contains(Intent.ActionView) && x.Schemes.Count > 0)
                ?? throw new InvalidOperationException("No activity takes links");
            return new Intent(Intent.ActionView, Android.Net.Uri.Parse(f.Schemes[0] + "://" + (f.Hosts.FirstOrDefault() ?? "open")));
        }

        public Intent LauncherIntent()
        {
            var l = Manifest.Launcher ?? throw new InvalidOperationException("No MAIN/LAUNCHER activity in the manifest");
            var type = FindType(l.Name, typeof(Activity)) ?? throw new InvalidOperationException("No activity class for " + l.Name);
            var intent = new Intent(Intent.ActionMain).AddCategory(Intent.CategoryLauncher);
            intent.Component = new ComponentName(Manifest.Package, type.FullName);
            return intent.SetClass(Application, type);
        }

        /// <summary>Ends the app's process: destroys its activities, lets the work its threads still do end (up to 10 s), and drops
        /// what the main looper holds, so nothing of it reaches the next process.</summary>
        public void Kill()
        {
            var loop = MainLoop.Instance;
            loop.Invoke(() => { Stop(); loop.Remove(null); });
            loop.Drain(TimeSpan.FromSeconds(10));
            loop.Invoke(() => { Stop(); loop.Clear(); });
        }

        void Stop()
        {
            // Each activity goes through pause, stop and destroy before the process ends, unlike
            // Android, where killing a process runs none of its lifecycle callbacks.
            foreach (var a in Activities.AsEnumerable().Reverse()) { try { Destroy(a); } catch { } }
            lock (_stack) _stack.Clear();
            lock (_dialogs) _dialogs.Clear();
            _receivers.Clear();
        }

        /// <summary>Finds a .NET type by a manifest or layout name: [Activity(Name)] first, then the full name ignoring case, then the class name.</summary>
        public static Type FindType(string name, Type baseType = null)
        {
            if (string.IsNullOrEmpty(name)) return null;
            return _typeCache.GetOrAdd((name, baseType), k => Lookup(k.Item1.TrimStart('.'), k.Item2));
        }

        static readonly System.Collections.Concurrent.ConcurrentDictionary<(string, Type), Type> _typeCache = new System.Collections.Concurrent.ConcurrentDictionary<(string, Type), Type>();

        static Type Lookup(string name, Type baseType)
        {
            var simple = name.Substring(name.LastIndexOf('.') + 1);
            var app = Current?.AppAssembly ?? ResourceTable.App;
            var stubs = typeof(AndroidHost).Assembly;
            var types = new[] { app }.Where(a => a != null).Concat(AppDomain.CurrentDomain.GetAssemblies()
                    .Where(a => a != app && !a.IsDynamic && (a == stubs || a.GetReferencedAssemblies().Any(r => r.Name == stubs.GetName().Name))))
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                .Where(t => t.IsClass && !t.IsAbstract && (baseType == null || baseType.IsAssignableFrom(t))).ToList();
            return types.FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.Name == name)
                ?? types.FirstOrDefault(t => string.Equals(t.FullName, name, StringComparison.OrdinalIgnoreCase))
                ?? types.FirstOrDefault(t => t.Name == simple);
        }

        Dictionary<Type, Manifest.ActivityEntry> _entries;
        Manifest.ActivityEntry EntryOf(Type type)
        {
            _entries ??= Manifest.Activities.Select(a => (a, t: FindType(a.Name, typeof(Activity)))).Where(x => x.t != null)
                .GroupBy(x => x.t).ToDictionary(g => g.Key, g => g.First().a);
            return _entries.TryGetValue(type, out var e) ? e : null;
        }

        internal string LabelOf(Type type)
        {
            var label = type.GetCustomAttribute<ActivityAttribute>()?.Label
                ?? EntryOf(type)?.Label
                ?? Manifest?.ApplicationLabel;
            if (label != null && label.StartsWith("@string/"))
            {
                var id = ResourceTable.IdOf("string", label.Substring(8));
                label = id != 0 ? Android.Content.Res.Resources.Instance.GetString(id) : null;
            }
            return label;
        }

        internal ComponentName Resolve(Intent intent)
        {
            if (intent.Component != null) return intent.Component;
            var entry = Manifest?.Match(intent);
            var type = entry == null ? null : FindType(entry.Name, typeof(Activity));
            return type == null ? null : new ComponentName(Manifest.Package, type.FullName);
        }

        Type ResolveType(Intent intent)
        {
            if (intent.Component?.Type != null) return intent.Component.Type;
            var name = Resolve(intent)?.ClassName;
            return name == null ? null : FindType(name, typeof(Activity));
        }

        // ---- Activities ----

        internal void StartActivity(Context from, Intent intent, int requestCode, object resultTarget)
        {
            var copy = new Intent(intent);
            System.Threading.Interlocked.Increment(ref _pendingLaunches);
            MainLoop.Instance.Enqueue(() =>
            {
                System.Threading.Interlocked.Decrement(ref _pendingLaunches);
                Launch(copy, requestCode, requestCode >= 0 ? resultTarget : null);
            });
        }

        void Launch(Intent intent, int requestCode, object resultTarget)
        {
            var type = ResolveType(intent);
            // With no camera activity in the app, the camera is imitated at once: the host's photo
            // is copied to the requested output path and Ok comes back without another screen,
            // unlike Android, which opens a camera app.
            if (type == null && intent.Action == Android.Provider.MediaStore.ActionImageCapture && resultTarget != null)
            {
                // The camera: writes the host's photo where the app asked, and answers OK.
                if (intent.GetParcelableExtra(Android.Provider.MediaStore.ExtraOutput) is Android.Net.Uri output && output.Path != null)
                    File.Copy(Device.Photo(), output.Path, true);
                var requester = resultTarget as Activity ?? (resultTarget as AndroidX.Fragment.App.Fragment)?.Activity;
                if (requester != null) Pause(requester);
                DeliverResult(resultTarget, requestCode, Result.Ok, null);
                if (requester != null && requester == CurrentActivity) BringToFront(requester);
                return;
            }
            if (type == null)
            {
                // An intent that no app activity takes is only recorded, and a waiting caller gets
                // Canceled at once, unlike Android, which hands it to another app or throws
                // ActivityNotFoundException when none takes it.
                ExternalIntents.Add(intent);
                LastExternal = intent;
                if (resultTarget != null) DeliverResult(resultTarget, requestCode, Result.Canceled, null);
                return;
            }
            var flags = intent.Flags;
            var mode = EntryOf(type)?.LaunchMode;
            // singleInstance is treated like singleTask, so that activity shares the one stack
            // with the others, unlike Android, which keeps it alone in its own task.
            bool singleTask = mode == "singleTask" || mode == "singleInstance";
            bool singleTop = (flags & ActivityFlags.SingleTop) != 0 || mode == "singleTop";
            var live = Activities.Where(a => !a.IsFinishing).ToList();

            if ((flags & ActivityFlags.ClearTask) != 0)
            {
                var old = live;
                Create(type, intent, requestCode, resultTarget, flags);
                foreach (var a in old) { a.IsFinishing = true; Remove(a); Destroy(a); }
                return;
            }

            var existing = live.LastOrDefault(a => a.GetType() == type);
            if (existing != null && ((flags & ActivityFlags.ClearTop) != 0 || singleTask))
            {
                var above = live.Skip(live.IndexOf(existing) + 1).ToList();
                if (singleTop || singleTask)
                {
                    foreach (var a in above) a.IsFinishing = true;
                    Pause(existing);
                    existing.DoNewIntent(intent);
                    foreach (var a in above.AsEnumerable().Reverse()) { Pause(a); Remove(a); }
                    BringToFront(existing);
                    foreach (var a in above.AsEnumerable().Reverse()) Destroy(a);
                    return;
                }
                above.Add(existing);
                Create(type, intent, requestCode, resultTarget, flags);
                foreach (var a in above.AsEnumerable().Reverse()) { a.IsFinishing = true; Remove(a); Destroy(a); }
                return;
            }

            var top = live.LastOrDefault();
            if (top != null && singleTop && top.GetType() == type)
            {
                Pause(top);
                top.DoNewIntent(intent);
                BringToFront(top);
                return;
            }
            Create(type, intent, requestCode, resultTarget, flags);
        }

        void Create(Type type, Intent intent, int requestCode, object resultTarget, ActivityFlags flags)
        {
            var prev = Top;
            Pause(prev);
            var a = (Activity)Activator.CreateInstance(type);
            a.Intent = intent;
            a.ResultTarget = resultTarget;
            a.RequestCode = requestCode;
            a.NoHistory = (flags & ActivityFlags.NoHistory) != 0;
            lock (_stack) _stack.Add(a);
            a.DoCreate(null);
            Callbacks(c => c.OnActivityCreated(a, null));
            if (a.IsFinishing) return; // finished in OnCreate: its Finish resumes the one below
            a.DoStart(false);
            Callbacks(c => c.OnActivityStarted(a));
            Resume(a);
            if (prev != null && _stack.Contains(prev) && prev.LifeState != LifeState.Stopped && prev.LifeState != LifeState.Destroyed)
            {
                Stop(prev);
                if (prev.NoHistory) { prev.IsFinishing = true; Remove(prev); Destroy(prev); }
            }
        }

        void Pause(Activity a)
        {
            if (a == null || a.LifeState != LifeState.Resumed) return;
            a.DoPause();
            Callbacks(c => c.OnActivityPaused(a));
        }

        void Stop(Activity a)
        {
            if (a.LifeState == LifeState.Stopped || a.LifeState == LifeState.Destroyed) return;
            Pause(a);
            a.DoStop();
            Callbacks(c => c.OnActivityStopped(a));
        }

        void Resume(Activity a)
        {
            a.DoResume();
            Callbacks(c => c.OnActivityResumed(a));
            if (a.MenuInvalid || a.OptionsMenu == null) BuildMenu(a);
        }

        void BringToFront(Activity a)
        {
            if (a.LifeState == LifeState.Stopped) { a.DoStart(true); Callbacks(c => c.OnActivityStarted(a)); }
            if (a.LifeState != LifeState.Resumed) Resume(a);
        }

        internal void BuildMenu(Activity a)
        {
            var menu = new Menu(a);
            a.OptionsMenu = menu;
            a.MenuInvalid = false;
            a.DoCreateOptionsMenu(menu);
        }

        void Remove(Activity a) { lock (_stack) _stack.Remove(a); }

        void Destroy(Activity a)
        {
            if (a.LifeState == LifeState.Destroyed) return;
            Pause(a);
            if (a.LifeState != LifeState.Created) Stop(a);
            a.DoDestroy();
            Callbacks(c => c.OnActivityDestroyed(a));
        }

        void Callbacks(Action<Application.IActivityLifecycleCallbacks> call)
        {
            if (Application == null) return;
            foreach (var c in Application.Callbacks.ToList()) call(c);
        }

        internal void Finish(Activity a)
        {
            if (a.IsFinishing && !_stack.Contains(a)) return;
            a.IsFinishing = true;
            MainLoop.Instance.Enqueue(() =>
            {
                if (!_stack.Contains(a)) return;
                bool wasTop = a == Top;
                Pause(a);
                Remove(a);
                var next = Top;
                if (wasTop && next != null && System.Threading.Volatile.Read(ref _pendingLaunches) == 0)
                {
                    if (next.LifeState == LifeState.Stopped) { next.DoStart(true); Callbacks(c => c.OnActivityStarted(next)); }
                    if (a.ResultTarget != null) DeliverResult(a.ResultTarget, a.RequestCode, a.ResultCode, a.ResultData);
                    if (next.LifeState != LifeState.Resumed && !next.IsFinishing) Resume(next);
                }
                else if (a.ResultTarget != null) DeliverResult(a.ResultTarget, a.RequestCode, a.ResultCode, a.ResultData);
                Destroy(a);
            });
        }

        void DeliverResult(object target, int requestCode, Result code, Intent data)
        {
            if (target is Activity ta && ta.LifeState != LifeState.Destroyed) ta.DoActivityResult(requestCode, code, data);
            else if (target is AndroidX.Fragment.App.Fragment f && f.IsAdded) f.OnActivityResult(requestCode, (int)code, data);
        }


        internal void Recreate(Activity a)
        {
            MainLoop.Instance.Enqueue(() =>
            {
                int index = _stack.IndexOf(a);
                if (index < 0) return;
                var state = a.DoSaveState();
                bool resumed = a.LifeState == LifeState.Resumed;
                Destroy(a);
                var b = (Activity)Activator.CreateInstance(a.GetType());
                b.Intent = a.Intent; b.ResultTarget = a.ResultTarget; b.RequestCode = a.RequestCode;
                lock (_stack) _stack[index] = b;
                b.DoCreate(state);
                b.DoStart(false);
                if (resumed) Resume(b);
            });
        }

        // ---- Dialogs, broadcasts ----

        internal void ShowDialog(Dialog d)
        {
            lock (_dialogs) { _dialogs.Remove(d); _dialogs.Add(d); }
            if (d.OwnerActivity is Activity a && !a.Dialogs.Contains(d)) a.Dialogs.Add(d);
        }

        internal void RemoveDialog(Dialog d)
        {
            lock (_dialogs) _dialogs.Remove(d);
            if (d.OwnerActivity is Activity a) a.Dialogs.Remove(d);
        }

        internal void RegisterReceiver(BroadcastReceiver r, IntentFilter f) { lock (_receivers) _receivers.Add((r, f)); }
        internal void UnregisterReceiver(BroadcastReceiver r) { lock (_receivers) _receivers.RemoveAll(x => x.receiver == r); }
        internal void SendBroadcast(Context context, Intent intent)
        {
            List<BroadcastReceiver> targets;
            lock (_receivers) targets = _receivers.Where(x => x.filter == null || x.filter.HasAction(intent.Action)).Select(x => x.receiver).ToList();
            foreach (var r in targets) MainLoop.Instance.Enqueue(() => r.OnReceive(context ?? Application, intent));
        }

        // ---- Commands ----

        /// <summary>Runs an action on the main thread, then waits until the app is idle.</summary>
        public void Run(Action action)
        {
            LastToast = null;
            LastExternal = null;
            MainLoop.Instance.Invoke(action);
            Settle();
        }

        /// <summary>A user input: tells the activity (OnUserInteraction), then runs the action and waits until idle.</summary>
        void Input(Action action) => Run(() => { CurrentActivity?.OnUserInteraction(); action(); });

        /// <summary>Waits until the app is idle (or the limit passes); false on timeout.</summary>
        public bool RunUntilIdle(TimeSpan limit) => MainLoop.Instance.RunUntilIdle(limit);
        void Settle() => RunUntilIdle(Timeout);

        /// <summary>The view with this Resource.Id name: in the open dialog first, then the current activity (visible ones first).</summary>
        public View FindView(string idName)
        {
            int hash = idName.LastIndexOf('#'), nth = hash > 0 ? int.Parse(idName.Substring(hash + 1)) : 0; // "id#n": the n-th (from 0) of views sharing an id, e.g. list rows
            if (hash > 0) idName = idName.Substring(0, hash);
            int id = ResourceTable.IdOf("id", idName);
            // A view without an id (shown as "- EditText") is named by its class: "EditText", "EditText#1".
            if (id == 0 && !char.IsUpper(idName[0])) throw new ArgumentException("No view id named '" + idName + "'");
            return MainLoop.Instance.Invoke(() =>
            {
                var roots = Dialogs.AsEnumerable().Reverse().Select(d => (View)d.Content).ToList();
                if (CurrentActivity != null) roots.Add(CurrentActivity.Content);
                foreach (var root in roots)
                {
                    var all = new List<View>();
                    if (id != 0) Collect(root, id, all); else CollectAll(root, x => x.GetType().Name == idName && x.Id <= 0, all);
                    var v = hash > 0 ? all.Where(x => x.IsShown).ElementAtOrDefault(nth) : all.FirstOrDefault(x => x.IsShown) ?? all.FirstOrDefault();
                    if (v != null) return v;
                }
                return null;
            }) ?? throw new InvalidOperationException("No view '" + idName + "' on the screen");
        }

        static void CollectAll(View v, Func<View, bool> match, List<View> found)
        {
            if (v == null) return;
            if (match(v)) found.Add(v);
            if (v is ViewGroup g) for (int i = 0; i < g.ChildCount; i++) CollectAll(g.GetChildAt(i), match, found);
        }

        static void Collect(View v, int id, List<View> found)
        {
            if (v == null) return;
            if (v.Id == id) found.Add(v);
            if (v is ViewGroup g) for (int i = 0; i < g.ChildCount; i++) Collect(g.GetChildAt(i), id, found);
        }

        View Usable(string idName)
        {
            var v = FindView(idName);
            if (!v.IsShown) throw new InvalidOperationException("View '" + idName + "' is not visible");
            if (!v.Enabled) throw new InvalidOperationException("View '" + idName + "' is disabled");
            return v;
        }

        /// <summary>Types text into a text field (replacing its text), as the keyboard would.</summary>
        public void Type(string idName, string text)
        {
            var v = Usable(idName) as TextView ?? throw new InvalidOperationException("'" + idName + "' is not a text field");
            Input(() => { v.RequestFocus(); v.Error = null; v.Text = text; }); // typing clears the error, as on Android
        }

        /// <summary>Presses the keyboard's action key (Enter/Done) in a text field.</summary>
        public void Enter(string idName)
        {
            var v = Usable(idName) as TextView ?? throw new InvalidOperationException("'" + idName + "' is not a text field");
            // An unhandled action key reaches the field as the Enter key (as in a multi-line EditText).
            Input(() => { v.RequestFocus(); if (!v.OnEditorAction(Android.Views.InputMethods.ImeAction.Done)) { v.DispatchKeyEvent(new KeyEvent(KeyEventActions.Down, Keycode.Enter)); v.DispatchKeyEvent(new KeyEvent(KeyEventActions.Up, Keycode.Enter)); } });
        }

        /// <summary>Taps a view.</summary>
        public void Click(string idName)
        {
            var v = Usable(idName);
            Input(() => v.PerformTap());
        }

        /// <summary>Taps a check box, switch or radio button.</summary>
        public void Check(string idName)
        {
            var v = Usable(idName) as CompoundButton ?? throw new InvalidOperationException("'" + idName + "' is not checkable");
            Input(() =>
            {
                bool old = v.Checked;
                v.PerformClick();
                if (v.Checked == old && !(v is RadioButton && old)) v.Checked = !old;
            });
        }

        /// <summary>Picks a position in a spinner (or radio group, or pager).</summary>
        public void Select(string idName, int position)
        {
            var v = Usable(idName);
            Input(() =>
            {
                switch (v)
                {
                    case AdapterView av: av.SetSelection(position); break;
                    case RadioGroup rg:
                        var radios = new List<RadioButton>();
                        for (int i = 0; i < rg.ChildCount; i++) if (rg.GetChildAt(i) is RadioButton rb) radios.Add(rb);
                        radios[position].PerformClick();
                        if (!radios[position].Checked) radios[position].Checked = true;
                        break;
                    case AndroidX.ViewPager.Widget.ViewPager vp: vp.CurrentItem = position; break;
                    default: throw new InvalidOperationException("'" + idName + "' can't select");
                }
            });
        }

        /// <summary>Taps the item at a position in a list (ListView, GridView, RecyclerView, or any layout's child).</summary>
        public void Item(string idName, int position)
        {
            var v = Usable(idName);
            Input(() =>
            {
                switch (v)
                {
                    case AdapterView av:
                        if (position < 0 || position >= av.Count) throw new ArgumentOutOfRangeException(nameof(position), "List '" + idName + "' has " + av.Count + " items");
                        av.PerformItemClick(av.GetChildAt(position - av.FirstVisiblePosition), position, av.GetItemIdAtPosition(position));
                        break;
                    case AndroidX.RecyclerView.Widget.RecyclerView rv:
                        var holder = rv.FindViewHolderForAdapterPosition(position) ?? throw new ArgumentOutOfRangeException(nameof(position), "List '" + idName + "' has no item " + position);
                        holder.ItemView.PerformClick();
                        break;
                    case ViewGroup g:
                        var visible = Enumerable.Range(0, g.ChildCount).Select(g.GetChildAt).Where(c => c.Visibility == ViewStates.Visible).ToList();
                        visible[position].PerformClick();
                        break;
                    default: throw new InvalidOperationException("'" + idName + "' has no items");
                }
            });
        }

        /// <summary>Long-presses a list's item at a position (ListView, GridView, RecyclerView, layout child), or the view itself when position is -1.</summary>
        public void LongPress(string idName, int position = -1)
        {
            var v = Usable(idName);
            Input(() =>
            {
                if (position < 0) { v.PerformLongClick(); return; }
                switch (v)
                {
                    case AdapterView av:
                        if (position >= av.Count) throw new ArgumentOutOfRangeException(nameof(position), "List '" + idName + "' has " + av.Count + " items");
                        av.PerformItemLongClick(av.GetChildAt(position - av.FirstVisiblePosition), position, av.GetItemIdAtPosition(position));
                        break;
                    case AndroidX.RecyclerView.Widget.RecyclerView rv:
                        (rv.FindViewHolderForAdapterPosition(position) ?? throw new ArgumentOutOfRangeException(nameof(position), "List '" + idName + "' has no item " + position)).ItemView.PerformLongClick();
                        break;
                    case ViewGroup g:
                        Enumerable.Range(0, g.ChildCount).Select(g.GetChildAt).Where(c => c.Visibility == ViewStates.Visible).ElementAt(position).PerformLongClick();
                        break;
                    default: throw new InvalidOperationException("'" + idName + "' has no items");
                }
            });
        }

        /// <summary>Pulls a SwipeRefreshLayout down, as the user's swipe to refresh.</summary>
        public void Pull(string idName)
        {
            var v = Usable(idName) as AndroidX.SwipeRefreshLayout.Widget.SwipeRefreshLayout ?? throw new InvalidOperationException("'" + idName + "' can't be pulled");
            Input(v.Pull);
        }

        /// <summary>Picks an options-menu item by its Resource.Id name ("home" is the action bar's up button),
        /// else an item of a NavigationView (drawer) menu on the screen.</summary>
        public void Menu(string idName)
        {
            Input(() =>
            {
                var a = CurrentActivity ?? throw new InvalidOperationException("No activity");
                if (a.OptionsMenu == null || a.MenuInvalid) BuildMenu(a);
                int id = idName == "home" ? Android.Resource.Id.Home : ResourceTable.IdOf("id", idName);
                // Android routes the up button to the toolbar's navigation listener when one is set (a drawer toggle).
                if (id == Android.Resource.Id.Home && (a as AndroidX.AppCompat.App.AppCompatActivity)?.SupportActionBarOrNull?.Toolbar?.PerformNavigationClick() == true) return;
                var item = a.OptionsMenu.FindItem(id);
                if (item == null && id == Android.Resource.Id.Home) item = new Menu(a).Add(0, id, 0, "Up");
                if (item != null)
                {
                    if (!item.IsVisible || !item.IsEnabled) throw new InvalidOperationException("Menu item '" + idName + "' is not available");
                    if (!a.DoOptionsItemSelected(item) && id == Android.Resource.Id.Home && a is AndroidX.AppCompat.App.AppCompatActivity ac) ac.OnSupportNavigateUp();
                    return;
                }
                // A navigation drawer's menu on the screen
                var navs = new List<View>();
                CollectAll(a.Content, v => v is Google.Android.Material.Navigation.NavigationView, navs);
                var nav = navs.Cast<Google.Android.Material.Navigation.NavigationView>().FirstOrDefault(n => n.Menu.FindItem(id) != null)
                    ?? throw new InvalidOperationException("No menu item '" + idName + "'");
                nav.SelectItem(id);
            });
        }

        /// <summary>Presses a button or an item of the open dialog by its text (for a date picker: a date yyyy-MM-dd).</summary>
        public void Dialog(string buttonOrItemText)
        {
            var d = CurrentDialog ?? throw new InvalidOperationException("No dialog open");
            Input(() =>
            {
                if (d.Press(buttonOrItemText)) return;
                var match = new List<View>();
                FindByText(d.Content, buttonOrItemText, match);
                var v = match.FirstOrDefault(x => x.IsShown && x.Enabled) ?? throw new InvalidOperationException("Dialog has no button or item '" + buttonOrItemText + "'");
                v.PerformClick();
            });
        }

        static void FindByText(View v, string text, List<View> found)
        {
            if (v == null) return;
            if (v is TextView t && AlertDialog.Same(t.Text, text)) found.Add(v);
            if (v is ViewGroup g) for (int i = 0; i < g.ChildCount; i++) FindByText(g.GetChildAt(i), text, found);
        }

        /// <summary>Presses Back: closes the open dialog when it can be cancelled, else the activity's OnBackPressed.</summary>
        public void Back()
        {
            Input(() =>
            {
                var d = CurrentDialog;
                if (d != null) { d.OnBackPressed(); return; }
                CurrentActivity?.OnBackPressed();
            });
        }

        /// <summary>The screen as text: "== ActivityName "title" ==", the current activity's views, then its options menu, the open dialogs and the last toast.</summary>
        public string Screen() => MainLoop.Instance.Invoke(() =>
        {
            var sb = new StringBuilder();
            var a = CurrentActivity;
            if (a == null) sb.AppendLine("(no activity: the app is closed)");
            else
            {
                sb.Append("== ").Append(a.GetType().Name);
                var bar = (a as AndroidX.AppCompat.App.AppCompatActivity)?.SupportActionBarOrNull;
                var title = bar != null ? (bar.HasToolbar || !bar.IsShowing ? null : bar.Title) : a.TitleSet;
                if (!string.IsNullOrEmpty(title)) sb.Append(" \"").Append(title).Append('"');
                sb.AppendLine(" ==");
                for (int i = 0; i < a.Content.ChildCount; i++) ViewDump.Render(a.Content.GetChildAt(i), sb, 0);
                if (a.MenuInvalid && a.LifeState == LifeState.Resumed) BuildMenu(a);
                if (a.OptionsMenu is Menu m && m.HasVisibleItems) { sb.AppendLine("[menu]"); m.Render(sb, 1); }
            }
            foreach (var d in Dialogs)
            {
                d.Describe(sb);
                for (int i = 0; i < d.Content.ChildCount; i++) ViewDump.Render(d.Content.GetChildAt(i), sb, 1);
            }
            if (!string.IsNullOrEmpty(LastToast)) sb.Append("[toast] ").AppendLine(LastToast);
            if (LastExternal is Intent x) sb.Append("[other app] ").Append(x.Action).Append(' ').Append(x.Type).Append(' ').Append(x.Data).AppendLine(x.Data?.Path is string f && File.Exists(f) ? " (" + new FileInfo(f).Length + " bytes)" : "");
            return sb.ToString();
        });
    }
}
