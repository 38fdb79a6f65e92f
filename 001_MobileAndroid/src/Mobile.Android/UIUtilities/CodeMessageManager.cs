/*
 * Turns a message code into display text by looking up the Android string resource named by the
 * code, lowercased and trimmed, and optionally formatting it with parameters. If the lookup fails,
 * it falls back to the raw messages joined one per line. If those are absent too, it returns the
 * lowercased code itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Mobile.Util.Common.Logging;


namespace Mobile.Android.UIUtilities
{
    public class CodeMessageManager
    {
        public string GetDisplayText(String code, List<String> rawMsgs = null)
        {
            return GetDisplayText(code, rawMsgs, null);
        }

        public string GetDisplayText(String code, List<String> rawMsgs, List<String> replaceParams)
        {

            // Parameters are trimmed and passed to string.Format as the {0}, {1}… arguments. With
            // no parameters the resource text is returned as is, so any braces in it are not
            // interpreted.
            List<object> _replaceParams = new List<object>();
            if (replaceParams != null && replaceParams.Count > 0)
            {
                var indexes = replaceParams.ToArray();
                _replaceParams.AddRange(indexes.Select(t => t.Trim()));
            }

            // A null code throws here, outside both try blocks. Example: " ERR_Login " becomes
            // "err_login".
            String resourceIDName = code.ToLower().Trim();

            try
            {
                if (!string.IsNullOrEmpty(resourceIDName))
                {
                    // GetIdentifier returns 0 for an unknown name, and GetString(0) then throws.
                    // That sends control to the catch and on to the raw-message fallback.
                    string displayText = global::Android.App.Application.Context.GetString(global::Android.App.Application.Context.Resources.GetIdentifier(resourceIDName, "string", global::Android.App.Application.Context.PackageName));

                    if (_replaceParams.Count > 0)
                    {
                        return string.Format(displayText, _replaceParams.ToArray());
                    }
                    else
                    {
                        return displayText;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Code not found.");
            }

            try
            {
                if (rawMsgs != null && rawMsgs.Count > 0)
                {
                    var sb = new StringBuilder();
                    foreach (var msg in rawMsgs)
                    {
                        sb.AppendLine(msg);
                    }

                    return sb.ToString();
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Failed building raw messages.");
            }

            return resourceIDName;
        }

    }
}
