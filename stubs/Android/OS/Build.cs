// Stand-in for Android's android.os.Build (the device the host pretends to be) and CountDownTimer.
using System;
using Android.Host;

namespace Android.OS
{
    public enum BuildVersionCodes
    {
        Base = 1, IceCreamSandwich = 14, JellyBean = 16, JellyBeanMr1 = 17, JellyBeanMr2 = 18, Kitkat = 19, Lollipop = 21, LollipopMr1 = 22,
        M = 23, N = 24, NMr1 = 25, O = 26, OMr1 = 27, P = 28, Q = 29, R = 30, S = 31, SV2 = 32, Tiramisu = 33, UpsideDownCake = 34
    }

    public static class Build
    {
        public static string Manufacturer => "Host";
        public static string Model => "Android stand-in";
        public static string Brand => "host";
        public static string Device => "host";
        public static string Product => "host";
        public static string Serial => "0";
        public static class VERSION
        {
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
