/*
 * Static helpers that build and immediately show Alert dialogs: OK-only alerts from strings or
 * resource ids, Yes/No alerts, and error alerts whose text comes from the string resource named by
 * the first message code. Resource names are resolved at run time with GetIdentifier, and a
 * missing name gives empty text instead of an exception. Most helpers return the shown Alert, so
 * callers can dismiss it or check IsShowing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Android.App;
using Mobile.DOL.Common;
using Mobile.Util.Common.Localization;
using Mobile.Util.Common.Logging;
using Mobile.Util.Common.Validation;

namespace Mobile.Android.UIUtilities
{
    public class MessageAlert
    {
        /// <summary>
        /// Looks up a string resource by name in the activity's package. GetIdentifier returns 0
        /// for an unknown name, which becomes an empty string.
        /// </summary>
        static string GetStringResourceByName(Activity activity, string name)
        {
            int resId = activity.Resources.GetIdentifier(name, "string", activity.PackageName);
            if (resId != 0)
            {
                return activity.GetString(resId);
            }

            return string.Empty;
        }

        public static Alert ShowAlertOKForErrorCode(Activity activity, int resTitleId, List<ResponseMessage> messages)
        {
            return ShowAlertOKForErrorCode(activity, activity.GetString(resTitleId), messages, null);
        }

        public static Alert ShowAlertOKForErrorCode(Activity activity, int resTitleId, List<ResponseMessage> messages, Action onOK)
        {
            return ShowAlertOKForErrorCode(activity, activity.GetString(resTitleId), messages, onOK);
        }

        public static Alert ShowAlertOKForErrorCode(Activity activity, string resTitle, List<ResponseMessage> messages)
        {
            return ShowAlertOKForErrorCode(activity, resTitle, messages, null);
        }

        /// <summary>
        /// Only messages[0] is used. Its code names the string resource, and if that yields nothing
        /// or only whitespace, its raw texts are joined one per line. A null or empty list shows
        /// nothing and returns null.
        /// </summary>
        public static Alert ShowAlertOKForErrorCode(Activity activity, string resTitle, List<ResponseMessage> messages, Action onOK)
        {
            string errorCode = Localize.ErrorUnknown;

            if (messages != null && messages.Count > 0)
            {
                errorCode = messages[0].Code;

                string alertMessage = string.Empty;
                try
                {
                    alertMessage = GetStringResourceByName(activity, errorCode);
                }
                catch (Exception e)
                {
                    Logger.Instance.Error(e, "Code not found.");
                }

                if (string.IsNullOrWhiteSpace(alertMessage) && messages[0].Messages != null && messages[0].Messages.Count > 0)
                {
                    var sb = new StringBuilder();
                    foreach (var msg in messages[0].Messages)
                    {
                        sb.AppendLine(msg);
                    }

                    alertMessage = sb.ToString();
                }

                var alert = new Alert(activity, resTitle, alertMessage);

                // Without onOK, the Alert keeps its default literal "OK" button. With onOK, the
                // button label comes from the ok resource.
                if (onOK != null)
                {
                    alert.SetPositiveButton(activity.GetString(Resource.String.ok), () =>
                    {
                        onOK.Invoke();
                    });
                }

                alert.Show();
                return alert;
            }

            return null;
        }

        /// <summary>
        /// Shows only the first validation message, treating its Message as a resource name. An
        /// unknown name gives an empty body, and a null or empty list shows nothing. The Alert is
        /// not returned.
        /// </summary>
        public static void ShowAlertOKForValidationError(Activity activity, int resTitleId, List<ValidationMessage> messages)
        {
            string message = Localize.ErrorUnknown;

            if (messages != null && messages.Count > 0)
            {
                message = messages[0].Message;

                ShowAlertOk(activity, activity.GetString(resTitleId), GetStringResourceByName(activity, message));
            }
        }

        public static Alert ShowAlertOk(Activity activity, string title, string msg)
        {
            // Passing NullCallback rather than null means the button label comes from the ok
            // resource, while a click does nothing extra.
            return ShowAlertOk(activity, title, msg, NullCallback);
        }

        public static Alert ShowAlertOk(Activity activity, int titleId, int msgId)
        {
            return ShowAlertOk(activity, titleId, msgId, NullCallback);
        }

        public static Alert ShowAlertOk(Activity activity, int titleId, int msgId, Action onOK)
        {
            return ShowAlertOk(activity, activity.GetString(titleId), activity.GetString(msgId), onOK);
        }

        public static Alert ShowAlertOk(Activity activity, string title, string msg, Action onOK)
        {
            var alert = new Alert(activity, title, msg);

            if(onOK != null)
            {
                alert.SetPositiveButton(activity.GetString(Resource.String.ok), () =>
                {
                    onOK.Invoke();
                });
            }

            alert.Show();
            return alert;
        }

        /// <summary>
        /// Both buttons always appear, labelled from the yes and no resources. A null action just
        /// closes the dialog.
        /// </summary>
        public static Alert ShowAlertYesNo(Activity activity, string title, string msg, Action onYes, Action onNo = null)
        {
            var alert = new Alert(activity, title, msg);

            alert.SetPositiveButton(activity.GetString(Resource.String.yes), () =>
            {
                if (onYes != null)
                {
                    onYes();
                }
            });

            alert.SetNegativeButton(activity.GetString(Resource.String.no), () =>
            {
                if (onNo != null)
                {
                    onNo();
                }
            });

            alert.Show();
            return alert;
        }

        static void NullCallback()
        {

        }
    }
}
