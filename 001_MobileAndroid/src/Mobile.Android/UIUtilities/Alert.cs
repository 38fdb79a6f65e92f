/*
 * Wraps an AlertDialog.Builder themed with the myDialog style, so callers can set a title, a
 * message, list items and up to three buttons, then show and later dismiss the dialog. Every
 * constructor installs an OK positive button with a no-op callback, and a later SetPositiveButton
 * call replaces it. Button callbacks are plain Actions, with null mapped to a no-op. Show builds a
 * non-cancelable dialog and keeps it for IsShowing and Dismiss. Failures in Show and Dismiss are
 * logged instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Android.App;
using Android.Content;
using AndroidX.AppCompat.View;
using Mobile.DOL.Common;
using Mobile.Util.Common.Localization;
using Mobile.Util.Common.Logging;
using Mobile.Util.Common.Validation;

namespace Mobile.Android.UIUtilities
{
    public class Alert
    {
        /// <summary>
        /// _builder collects settings until Show is called. _dlg stays null until Show succeeds.
        /// </summary>
        readonly AlertDialog.Builder _builder;
        AlertDialog _dlg;
        /// <summary>
        /// _message is set only by the two list-based SetMessage overloads and is used only in the
        /// Show failure log.
        /// </summary>
        string _message;

        public bool IsShowing => _dlg != null && _dlg.IsShowing;

        public Alert(Activity activity, string title, string message)
        {
            _builder = new AlertDialog.Builder(new ContextThemeWrapper(activity, Resource.Style.myDialog));
            _builder.SetTitle(title);
            _builder.SetMessage(message);
            SetPositiveButton("OK", NullCallback);
        }

        public Alert(Activity activity, string title)
        {
            _builder = new AlertDialog.Builder(new ContextThemeWrapper(activity, Resource.Style.myDialog));
            _builder.SetTitle(title);
            SetPositiveButton("OK", NullCallback);
        }

        public Alert(Context context, string title, string message)
        {
            _builder = new AlertDialog.Builder(new ContextThemeWrapper(context, Resource.Style.myDialog));
            _builder.SetTitle(title);
            _builder.SetMessage(message);
            SetPositiveButton("OK", NullCallback);
        }

        public void SetPositiveButton(string text, Action callback)
        {
            // Null becomes the no-op so the click lambda can call callback without a check. The
            // lambda ignores the dialog's sender and event arguments.
            callback = callback ?? NullCallback;
            _builder.SetPositiveButton(text, (sender, e) =>
            {
                callback();
            });
        }

        public void SetNegativeButton(string text, Action callback)
        {
            callback = callback ?? NullCallback;
            _builder.SetNegativeButton(text, (sender, e) =>
            {
                callback();
            });
        }

        public void SetNeutralButton(string text, Action callback)
        {
            callback = callback ?? NullCallback;
            _builder.SetNeutralButton(text, (sender, e) =>
            {
                callback();
            });
        }

        /// <summary>
        /// Each response message becomes one line. Its code is resolved through CodeMessageManager,
        /// which falls back to the message's raw texts or to the lowercased code. An empty list
        /// gives an empty message.
        /// </summary>
        public void SetMessage(List<ResponseMessage> messages)
        {
            CodeMessageManager codeMessageManager = new CodeMessageManager();
            StringBuilder sbMessage = new StringBuilder();
            foreach (ResponseMessage msg in messages)
            {
                sbMessage.AppendLine(codeMessageManager.GetDisplayText(msg.Code, msg.Messages));
            }

            _message = sbMessage.ToString();
            _builder.SetMessage(_message);
        }

        /// <summary>
        /// Builds one line per validation message, passing only the message text, so there is no
        /// raw-text fallback.
        /// </summary>
        public void SetMessage(ValidationContainer vc)
        {
            CodeMessageManager codeMessageManager = new CodeMessageManager();
            StringBuilder sbMessage = new StringBuilder();
            foreach (ValidationMessage vm in vc.ValidationMessages)
            {
                sbMessage.AppendLine(codeMessageManager.GetDisplayText(vm.Message));
            }

            _message = sbMessage.ToString();
            _builder.SetMessage(_message);
        }

        public void SetMessage(string message)
        {
            _builder.SetMessage(message);
        }

        public void SetItems(string[] items, EventHandler<DialogClickEventArgs> handler)
        {
            _builder.SetItems(items, handler);
        }

        public void Show()
        {
            try
            {
                // Back presses and outside taps cannot close the dialog, so the user must pick a
                // button or an item.
                _builder.SetCancelable(false);
                _dlg = _builder.Show();
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Failed to show alert.  Message intended to be sent was: {0}", _message);
            }
        }

        public void Dismiss()
        {
            try
            {
                // Before a successful Show, _dlg is null; the resulting exception is caught and
                // logged.
                _dlg.Dismiss();
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Failed to close alert.");
            }
        }

        void NullCallback()
        {

        }
    }
}
