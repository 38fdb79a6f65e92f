// Stand-in for Android's android.content.DialogInterface and its listeners.
using System;

namespace Android.Content
{
    /// <summary>
    /// Imitates the dialog button codes, the dialog and listener interfaces, and click arguments.
    /// </summary>
    public enum DialogButtonType { Positive = -1, Negative = -2, Neutral = -3 }

    public interface IDialogInterface : Android.Runtime.IJavaObject, IDisposable
    {
        void Cancel();
        void Dismiss();
    }
    public interface IDialogInterfaceOnDismissListener : Android.Runtime.IJavaObject, IDisposable { void OnDismiss(IDialogInterface dialog); }
    public interface IDialogInterfaceOnCancelListener : Android.Runtime.IJavaObject, IDisposable { void OnCancel(IDialogInterface dialog); }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }
        public int Which { get; }
    }
}
