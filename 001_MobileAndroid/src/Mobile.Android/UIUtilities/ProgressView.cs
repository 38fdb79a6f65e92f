/*
 * Shows a ProgressDialog as soon as it is constructed and hides it on Stop or Dispose, so it can
 * wrap work in a using block. Constructors fall back to the progress_title and progress_msg
 * resources when text is omitted. All of them lead to the shared Init, which sets the title and
 * message through the properties and decides whether the dialog can be cancelled. Title and
 * Message can be changed while the dialog is showing.
 */
using Android.App;
using Mobile.Util.Common.Logging;
using System;
using System.Text;
using Android.Content;

namespace Mobile.Android.UIUtilities
{
    public class ProgressView : IDisposable
    {
        private string _message;
        private string _title;
        private ProgressDialog _progressDialog;

        public ProgressView(Activity activity)
        {
            string title = activity.GetString(Resource.String.progress_title);
            string message = activity.GetString(Resource.String.progress_msg);

            Init(activity, title, message);
        }

        public ProgressView(Activity activity, string message)
        {
            string title = activity.GetString(Resource.String.progress_title);

            Init(activity, title, message);
        }

        public ProgressView(Activity activity, string title, string message)
        {
            // A call with three arguments binds here rather than to the overload with an optional
            // onCancel, because C# prefers the candidate that needs no default value. Either way
            // the dialog is not cancelable.
            Init(activity, title, message);
        }

        public ProgressView(Context context, string title, string message)
        {
            Init(context, title, message);
        }

        public ProgressView(Activity activity, string title, string message, Action onCancel = null)
        {
            Init(activity, title, message, onCancel);
        }


        private void Init(Activity activity, string title, string message, Action onCancel = null)
        {
            _progressDialog = new ProgressDialog(activity);

            Init(title, message, onCancel);
        }

        private void Init(Context context, string title, string message, Action onCancel = null)
        {
            _progressDialog = new ProgressDialog(context);

            Init(title, message, onCancel);
        }

        private void Init(string title, string message, Action onCancel = null)
        {
            _message = message;

            Title = title;
            Message = message;

            // Without onCancel the user cannot dismiss the dialog. With one, cancelling the dialog
            // runs the action.
            if(onCancel == null)
            {
                _progressDialog.SetCancelable(false);
            }
            else
            {
                _progressDialog.SetCancelable(true);
                _progressDialog.CancelEvent += (object sender, EventArgs e) =>
                {
                    if (onCancel != null)
                    {
                        onCancel();
                    }
                };
            }

            _progressDialog.Show();
        }

        public void Stop()
        {
            try
            {
                // Failures from Dismiss are logged, not thrown.
                _progressDialog.Dismiss();
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Failed to dismiss the progress view.");
            }
        }

        public string Title
        {
            get
            {
                return _title;
            }
            set
            {
                _title = value;
                // The setters push the new text straight to the dialog, so they depend on Init
                // having created it first.
                _progressDialog.SetTitle(_title);
            }
        }

        public string Message
        {
            get
            {
                return _message;
            }
            set
            {
                _message = value;
                _progressDialog.SetMessage(_message);
            }
        }

        public void Dispose()
        {
            // Every constructor creates _progressDialog before anything else, so Dispose stops the
            // dialog whenever construction reached that point.
            if (_progressDialog != null)
            {
                Stop();
            }
        }
    }
}
