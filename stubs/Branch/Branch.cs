// Stand-in for the Branch Xamarin SDK (BranchXamarinSDK): a session hands back the link parameters the host was given.
using System;
using System.Collections.Generic;
using Android.App;
using Android.Host;

namespace BranchXamarinSDK
{
    public interface IBranchSessionInterface
    {
        void InitSessionComplete(Dictionary<string, object> data);
        void SessionRequestError(BranchError error);
        void CloseSessionComplete();
    }

    public class BranchError
    {
        public BranchError(string message, int code) { ErrorMessage = message; }
        public string ErrorMessage { get; }
        public override string ToString() => ErrorMessage;
    }

    public static class BranchAndroid
    {
        /// <summary>The parameters of the link that opened the app (set by the host); null when none did.</summary>
        public static IDictionary<string, object> LinkParameters { get; set; }

        /// <summary>
        /// branchKey is ignored here, unlike the Branch SDK, which opens its session with it; data
        /// comes only from LinkParameters.
        /// </summary>
        public static void Init(Activity activity, string branchKey, IBranchSessionInterface callback)
        {
            var data = new Dictionary<string, object>();
            if (LinkParameters != null)
            {
                foreach (var kv in LinkParameters) data[kv.Key] = kv.Value;
                data["+clicked_branch_link"] = true;
                if (!data.ContainsKey("+click_timestamp")) data["+click_timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
            else data["+clicked_branch_link"] = false;
            Branch.GetInstance().LastReferringParams = data;
            MainLoop.Instance.Enqueue(() => callback.InitSessionComplete(data));
        }
    }

    public class Branch
    {
        static readonly Branch _instance = new Branch();
        public static Branch GetInstance() => _instance;
        internal Dictionary<string, object> LastReferringParams = new Dictionary<string, object>();
        public Dictionary<string, object> GetLastReferringParams() => new Dictionary<string, object>(LastReferringParams);
        /// <summary>Ends the session: the link's parameters are used once.</summary>
        public void ResetUserSession() { BranchAndroid.LinkParameters = null; }
    }
}
