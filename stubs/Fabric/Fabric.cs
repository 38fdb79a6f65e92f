// Stand-in for Fabric/Crashlytics (IO.Fabric.Sdk.Android, Com.Crashlytics.Android): accepts the set-up and reports nothing.
using Android.Content;

namespace IO.Fabric.Sdk.Android
{
    public class Fabric : Java.Lang.Object
    {
        public static Fabric Instance { get; private set; }
        public object[] KitList { get; private set; }
        public bool IsDebuggable { get; private set; }
        public static Fabric With(Fabric fabric) => Instance = fabric;

        public class Builder : Java.Lang.Object
        {
            readonly Fabric _f = new Fabric();
            public Builder(Context context) { }
            public Builder Kits(params object[] kits) { _f.KitList = kits; return this; }
            public Builder Debuggable(bool debuggable) { _f.IsDebuggable = debuggable; return this; }
            public Fabric Build() => _f;
        }
    }
}

namespace Com.Crashlytics.Android
{
    public class Crashlytics : Java.Lang.Object { }
}
