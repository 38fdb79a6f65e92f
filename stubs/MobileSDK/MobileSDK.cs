// Stand-in for the core-services MobileSDK (consults and message centre): answers its listeners on the main
// looper from the platform accounts it holds (one per user the sign-in token names, seeded at first sign-in).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using Android.Content;
using Android.OS;
using Android.Widget;
using Java.Lang;
using MobileSDK.Consult;
using Org.Json;

namespace MobileSDK
{
    public class MobileSDK : Java.Lang.Object
    {
        public interface IOnCompleteListener
        {
            void OnFailure(int code, string error);
            void OnSuccess();
        }

        public interface IOnCompleteWithJSONArrayListener
        {
            void OnFailure(int code, string error);
            void OnSuccess(JSONArray data);
        }

        public const int ErrorNotLoggedIn = 401;
        public const int ErrorNotFound = 404;
        public const int ErrorTooEarly = 409;

        private static MobileSDK _instance;
        private readonly Handler _mainHandler = new Handler(Looper.MainLooper);
        private readonly object _device = Android.Host.AndroidHost.Current;
        private readonly Dictionary<string, Account> _accounts = new Dictionary<string, Account>();
        private Account _account;
        private int _nextConsultId = 1000;

        private class Account
        {
            public List<ConsultRecord> Consults = new List<ConsultRecord>();
            public List<string> Messages = new List<string>();
        }

        private MobileSDK(Context context) { Context = context.ApplicationContext; }

        // One per running app: a new host is a new device.
        public static MobileSDK GetInstance(Context context)
        {
            if (_instance == null || _instance._device != Android.Host.AndroidHost.Current) _instance = new MobileSDK(context);
            return _instance;
        }

        public Context Context { get; }
        public bool IsLoggedIn => _account != null;
        public List<ConsultRecord> Consults => _account?.Consults ?? new List<ConsultRecord>();
        public List<string> Messages => _account?.Messages ?? new List<string>();

        public void SetApiKey(string apiKey) { }

        public void SetColors(Integer primary, Integer secondary, Integer tertiary, Integer error) { }

        public void LoginWithToken(string token, IOnCompleteListener listener)
        {
            Post(() =>
            {
                string user = UserOf(token);
                if (user == null) { listener.OnFailure(ErrorNotLoggedIn, "Invalid token"); return; }
                if (!_accounts.TryGetValue(user, out _account)) _accounts[user] = _account = NewAccount();
                listener.OnSuccess();
            });
        }

        // The platform's sign-in token: base64 of "core|<user id>|<nonce>".
        private static string UserOf(string token)
        {
            try
            {
                var parts = Encoding.UTF8.GetString(Convert.FromBase64String(token ?? "")).Split('|');
                return parts.Length == 3 && parts[0] == "core" && parts[1].Length > 0 ? parts[1] : null;
            }
            catch (FormatException) { return null; }
        }

        // A new account on the platform: its care team has one consult in each state, around now.
        private Account NewAccount()
        {
            var a = new Account();
            var now = DateTime.UtcNow;
            Add(a, ConsultRecord.Requested, "Video", now.AddHours(-2), null, null);
            Add(a, ConsultRecord.Locked, "Video", now.AddMinutes(5), "Riley", "Park");
            Add(a, ConsultRecord.Locked, "Phone", now.AddDays(1), "Jordan", "Reyes");
            Add(a, ConsultRecord.Proposed, "Video", now.AddDays(3), "Riley", "Park");
            Add(a, ConsultRecord.Canceled, "Phone", now.AddDays(-1), "Jordan", "Reyes");
            Add(a, ConsultRecord.Unknown, "Video", now.AddDays(-7), null, null);
            return a;
        }

        private ConsultRecord Add(Account a, string status, string method, DateTime date, string first, string last)
        {
            var c = new ConsultRecord
            {
                ConsultId = _nextConsultId++, ConsultType = "Behavioral Health", Status = status, CommunicationMethod = method,
                RequestedDate = date, IsOnDemand = first == null, ProviderFirstName = first, ProviderLastName = last
            };
            a.Consults.Add(c);
            Note(a, c);
            return c;
        }

        private static void Note(Account a, ConsultRecord c) =>
            a.Messages.Add(c.CommunicationMethod + " consult " + c.ConsultId + ": " + c.Status
                + (c.ProviderLastName != null ? " with " + c.ProviderFirstName + " " + c.ProviderLastName : "") + ", " + c.RequestedDate.ToString("MMM d HH:mm") + " UTC");

        // The SDK's own screens (message centre, video consult).
        private void Show(string title, IEnumerable<string> lines)
        {
            var intent = new Intent(Context, typeof(global::MobileSDK.UI.SdkActivity));
            intent.AddFlags(ActivityFlags.NewTask);
            intent.PutExtra(global::MobileSDK.UI.SdkActivity.ExtraTitle, title);
            intent.PutExtra(global::MobileSDK.UI.SdkActivity.ExtraLines, string.Join("\n", lines));
            Context.StartActivity(intent);
        }

        public void Logout()
        {
            _account = null;
        }

        public void GetConsults(IOnCompleteWithJSONArrayListener listener)
        {
            Post(() =>
            {
                if (!IsLoggedIn) { listener.OnFailure(ErrorNotLoggedIn, "Not logged in"); return; }
                var items = new List<object>();
                foreach (var c in Consults)
                {
                    items.Add(new Dictionary<string, object>
                    {
                        ["consult_id"] = c.ConsultId,
                        ["consult_type"] = c.ConsultType,
                        ["status"] = c.Status,
                        ["communication_method"] = c.CommunicationMethod,
                        ["requested_date"] = c.RequestedDate.ToString("o"),
                        ["is_on_demand"] = c.IsOnDemand,
                        ["provider"] = c.ProviderLastName == null && c.ProviderFirstName == null ? null
                            : new Dictionary<string, object> { ["first_name"] = c.ProviderFirstName, ["last_name"] = c.ProviderLastName }
                    });
                }
                listener.OnSuccess(new JSONArray(JsonSerializer.Serialize(items)));
            });
        }

        public void GetMessages(IOnCompleteWithJSONArrayListener listener)
        {
            Post(() =>
            {
                if (!IsLoggedIn) { listener.OnFailure(ErrorNotLoggedIn, "Not logged in"); return; }
                listener.OnSuccess(new JSONArray(JsonSerializer.Serialize(Messages)));
            });
        }

        public void MessageCenter(IOnCompleteListener listener)
        {
            Post(() =>
            {
                if (!IsLoggedIn) { listener.OnFailure(ErrorNotLoggedIn, "Not logged in"); return; }
                Show("Message Center", Messages.AsEnumerable().Reverse());
                listener.OnSuccess();
            });
        }

        public void RequestConsult(IOnCompleteListener listener)
        {
            Post(() =>
            {
                if (!IsLoggedIn) { listener.OnFailure(ErrorNotLoggedIn, "Not logged in"); return; }
                Add(_account, ConsultRecord.Requested, "Video", DateTime.UtcNow, null, null);
                listener.OnSuccess();
            });
        }

        // Starts the video of the first locked video consult.
        public void StartVideo(IOnCompleteListener listener)
        {
            Post(() =>
            {
                var consult = Consults.Find(c => c.Status == ConsultRecord.Locked && c.CommunicationMethod == "Video");
                StartVideo(consult, listener);
            });
        }

        public void StartVideo(int consultId, IOnCompleteListener listener)
        {
            Post(() => StartVideo(Consults.Find(c => c.ConsultId == consultId), listener));
        }

        private void StartVideo(ConsultRecord consult, IOnCompleteListener listener)
        {
            if (!IsLoggedIn) { listener.OnFailure(ErrorNotLoggedIn, "Not logged in"); return; }
            if (consult == null || (consult.Status != ConsultRecord.Locked && consult.Status != ConsultRecord.Started))
            {
                listener.OnFailure(ErrorNotFound, "No consult ready for video");
                return;
            }
            if (DateTime.UtcNow < consult.RequestedDate.AddMinutes(-10))
            {
                listener.OnFailure(ErrorTooEarly, "This consult can start 10 minutes before its time");
                return;
            }
            if (consult.Status != ConsultRecord.Started) { consult.Status = ConsultRecord.Started; Note(_account, consult); }
            Show("Video Consult", new[] { "Video consult " + consult.ConsultId + " with " + consult.ProviderFirstName + " " + consult.ProviderLastName, "Connected" });
            listener.OnSuccess();
        }

        private void Post(Action action) { _mainHandler.Post(action); }
    }
}

namespace MobileSDK.Consult
{
    // A consult as the core-services platform holds it.
    public class ConsultRecord
    {
        public const string Requested = "Requested", Locked = "Locked", Started = "Started", Proposed = "Proposed", Canceled = "Canceled", Unknown = "Unknown";

        public int ConsultId { get; set; }
        public string ConsultType { get; set; }
        public string Status { get; set; }
        public string CommunicationMethod { get; set; }
        public DateTime RequestedDate { get; set; }
        public bool IsOnDemand { get; set; }
        public string ProviderFirstName { get; set; }
        public string ProviderLastName { get; set; }
    }
}

namespace MobileSDK.UI
{
    // The SDK's own screen: a title and lines of text.
    public class SdkActivity : Android.App.Activity
    {
        public const string ExtraTitle = "sdk_title", ExtraLines = "sdk_lines";

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Title = Intent.GetStringExtra(ExtraTitle);
            var layout = new LinearLayout(this) { Orientation = Orientation.Vertical };
            foreach (var line in (Intent.GetStringExtra(ExtraLines) ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries))
                layout.AddView(new TextView(this) { Text = line });
            SetContentView(layout);
        }
    }
}
