// Stand-in for Android's android.widget.Toast: the host keeps the last toast shown.
using Android.Content;
using Android.Host;

namespace Android.Widget
{
    public enum ToastLength { Short = 0, Long = 1 }

    public class Toast : Java.Lang.Object
    {
        public Toast(Context context) { Context = context; }
        public Context Context { get; }
        public string Text { get; private set; }
        public Android.Views.View View { get; set; }
        /// <summary>
        /// Duration is ignored; Android uses it to set how long the toast shows.
        /// </summary>
        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(context) { Text = text };
        public static Toast MakeText(Context context, int resId, ToastLength duration) => MakeText(context, context.GetString(resId), duration);
        public void Show() { if (AndroidHost.Current != null) AndroidHost.Current.LastToast = Text; }
        public void Cancel() { }
    }
}
