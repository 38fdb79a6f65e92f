// Stand-in for Fabric/Crashlytics (IO.Fabric.Sdk.Android, Com.Crashlytics.Android): accepts the set-up and reports nothing.
using Android.Content;

namespace IO.Fabric.Sdk.Android
{
    public class Fabric : Java.Lang.Object
    {
        /// <summary>
        /// With only returns the instance it is given, while the real Fabric.with starts the SDK
        /// and its kits.
        /// </summary>
        public static Fabric With(Fabric fabric) => fabric;

        public class Builder : Java.Lang.Object
        {
            readonly Fabric _f = new Fabric();
            public Builder(Context context) { }
            public Builder Kits(params object[] kits) => this;
            public Builder Debuggable(bool debuggable) => this;
            public Fabric Build() => _f;
        }
    }
}

namespace Com.Crashlytics.Android
{
    public class Crashlytics : Java.Lang.Object { }
}
