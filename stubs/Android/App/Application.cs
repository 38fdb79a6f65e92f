// Stand-in for Android's android.app.Application and the Xamarin.Android manifest attributes.
using System;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Android.App
{
    /// <summary>
    /// Imitates the application object, reached statically through Current and Context, with
    /// lifecycle callback registration, plus manifest attributes and the permission and orientation
    /// enums.
    /// </summary>
    public class Application : ContextWrapper
    {
        internal static Application Current;

        public Application() { }
        protected Application(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer) { }

        /// <summary>The running application (Xamarin's static Application.Context).</summary>
        public static new Context Context => Current;
        public override Context ApplicationContext => this;

        public virtual void OnCreate() { }

        internal readonly System.Collections.Generic.List<IActivityLifecycleCallbacks> Callbacks = new System.Collections.Generic.List<IActivityLifecycleCallbacks>();
        public void RegisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) => Callbacks.Add(callback);

        public interface IActivityLifecycleCallbacks : Android.Runtime.IJavaObject, IDisposable
        {
            void OnActivityCreated(Activity activity, Bundle savedInstanceState);
            void OnActivityStarted(Activity activity);
            void OnActivityResumed(Activity activity);
            void OnActivityPaused(Activity activity);
            void OnActivityStopped(Activity activity);
            void OnActivitySaveInstanceState(Activity activity, Bundle outState);
            void OnActivityDestroyed(Activity activity);
        }
    }


    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public string Theme { get; set; }
        public bool Exported { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
    }
}

namespace Android.Content.PM
{
    public enum ScreenOrientation { Portrait = 1 }
    public enum Permission { Denied = -1, Granted = 0 }
}
