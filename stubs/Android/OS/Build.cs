// Stand-in for Android's android.os.Build (the device the host pretends to be) and CountDownTimer.
using System;
using Android.Host;

namespace Android.OS
{
    public enum BuildVersionCodes
    {
        Base = 1, JellyBean = 16,
        M = 23, N = 24, O = 26, P = 28, R = 30, S = 31, Tiramisu = 33
    }

    public static class Build
    {
        public static string Model => "Android stand-in";
        public static string Device => "host";
        public static string Product => "host";
        public static class VERSION
        {
            /// <summary>
            /// Fixed at API 33, so any SdkInt check sees Tiramisu on every run.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;
            public static string Release => "13";
            public static string Sdk => "33";
        }
    }

    public abstract class CountDownTimer : Java.Lang.Object
    {
        readonly long _total, _interval;
        object _token;

        protected CountDownTimer(long millisInFuture, long countDownInterval) { _total = millisInFuture; _interval = Math.Max(1, countDownInterval); }

        public abstract void OnTick(long millisUntilFinished);
        public abstract void OnFinish();

        public CountDownTimer Start()
        {
            var token = _token = new object();
            var end = DateTime.UtcNow.AddMilliseconds(_total);
            void Step()
            {
                if (_token != token) return;
                var left = (long)(end - DateTime.UtcNow).TotalMilliseconds;
                if (left <= 0) { _token = null; OnFinish(); return; }
                OnTick(left);
                MainLoop.Instance.Enqueue(Step, Math.Min(_interval, left), token);
            }
            MainLoop.Instance.Enqueue(Step, 0, token);
            return this;
        }

        public void Cancel() { if (_token != null) MainLoop.Instance.Remove(_token); _token = null; }
    }
}
