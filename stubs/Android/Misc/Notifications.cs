// Stand-in for Android's notifications (NotificationManager, PendingIntent) and AndroidX.Core's NotificationCompat: kept by the host.
using System.Collections.Generic;
using Android.Content;

namespace Android.App
{
    public class Notification : Java.Lang.Object
    {
        public string Title { get; internal set; }
        public string Text { get; internal set; }
        public override string ToString() => Title + ": " + Text;
    }

    public class NotificationManager : Java.Lang.Object
    {
        /// <summary>The notifications showing, by id.</summary>
        public static readonly Dictionary<int, Notification> Active = new Dictionary<int, Notification>();
        public void Notify(int id, Notification notification) { lock (Active) Active[id] = notification; }
        public void Cancel(int id) { lock (Active) Active.Remove(id); }
        public bool AreNotificationsEnabled() => true;
    }

    [System.Flags] public enum PendingIntentFlags { UpdateCurrent = 0x08000000, Mutable = 0x02000000 }

    public class PendingIntent : Java.Lang.Object
    {
        /// <summary>
        /// Every argument is ignored.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent();
    }
}

namespace AndroidX.Core.App
{
    using Android.App;

    public class NotificationCompat : Java.Lang.Object
    {

        public class Builder : Java.Lang.Object
        {
            readonly Notification _n = new Notification();
            public Builder(Context context) { }
            public Builder(Context context, string channelId) { }
            public Builder SetContentTitle(string title) { _n.Title = title; return this; }
            public Builder SetContentText(string text) { _n.Text = text; return this; }
            /// <summary>
            /// The content intent, ongoing, auto-cancel, icon, lights and channel settings are all
            /// dropped.
            /// </summary>
            public Builder SetContentIntent(PendingIntent intent) => this;
            public Builder SetOngoing(bool ongoing) => this;
            public Builder SetAutoCancel(bool autoCancel) => this;
            public Builder SetSmallIcon(int icon) => this;
            public Builder SetLights(int argb, int onMs, int offMs) => this;
            public Builder SetChannelId(string channelId) => this;
            /// <summary>
            /// This returns the same object each time, so setters called after Build still change a
            /// notification already posted, whereas AndroidX builds a new one per call.
            /// </summary>
            public Notification Build() => _n;
        }
    }

    public class NotificationManagerCompat : Java.Lang.Object
    {
        public static NotificationManagerCompat From(Context context) => new NotificationManagerCompat();
        public bool AreNotificationsEnabled() => true;
        public void Notify(int id, Notification n) => new NotificationManager().Notify(id, n);
        public void Cancel(int id) => new NotificationManager().Cancel(id);
    }

    public static class ActivityCompat
    {
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode) => activity.RequestPermissions(permissions, requestCode);
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        public static int GetColor(Context context, int id) => Android.Content.Res.Resources.Instance.GetColor(id).ToArgb();
        public static Android.Graphics.Drawables.Drawable GetDrawable(Context context, int id) => Android.Content.Res.Resources.Instance.GetDrawable(id);
        /// <summary>
        /// Every permission reads as granted.
        /// </summary>
        public static Android.Content.PM.Permission CheckSelfPermission(Context context, string permission) => Android.Content.PM.Permission.Granted;
        public static void StartActivity(Context context, Intent intent, Android.OS.Bundle options) => context.StartActivity(intent);
    }
}
