// Stand-in for the core-services MobileSDK (consults and message centre): answers its listeners on the main
// looper from the consults it holds; the host puts consults there (Consults) before the app asks.
using System;
using System.Collections.Generic;
using System.Text.Json;
using Android.Content;
using Android.OS;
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

        private static MobileSDK _instance;
        private readonly Handler _mainHandler = new Handler(Looper.MainLooper);
        private int _nextConsultId = 1000;

        private MobileSDK(Context context) { Context = context; }

        public static MobileSDK GetInstance(Context context)
        {
            return _instance ??= new MobileSDK(context);
        }

        public Context Context { get; }
        public string ApiKey { get; private set; }
        public Integer[] Colors { get; private set; }
        public string Token { get; private set; }
        public bool IsLoggedIn => Token != null;
        public bool MessageCenterOpen { get; private set; }
        public int? VideoConsultId { get; private set; }
        public List<ConsultRecord> Consults { get; } = new List<ConsultRecord>();
        public List<string> Messages { get; } = new List<string>();

        public void SetApiKey(string apiKey) { ApiKey = apiKey; }

        public void SetColors(Integer primary, Integer secondary, Integer tertiary, Integer error)
        {
            Colors = new[] { primary, secondary, tertiary, error };
        }

        public void LoginWithToken(string token, IOnCompleteListener listener)
        {
            Post(() =>
            {
                if (string.IsNullOrWhiteSpace(token)) { listener.OnFailure(ErrorNotLoggedIn, "Invalid token"); return; }
                Token = token;
                listener.OnSuccess();
            });
        }

        public void Logout()
        {
            Token = null;
            MessageCenterOpen = false;
            VideoConsultId = null;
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
                MessageCenterOpen = true;
                listener.OnSuccess();
            });
        }

        public void RequestConsult(IOnCompleteListener listener)
        {
            Post(() =>
            {
                if (!IsLoggedIn) { listener.OnFailure(ErrorNotLoggedIn, "Not logged in"); return; }
                Consults.Add(new ConsultRecord
                {
                    ConsultId = _nextConsultId++, ConsultType = "Behavioral Health", Status = ConsultRecord.Requested,
                    CommunicationMethod = "Video", RequestedDate = DateTime.UtcNow, IsOnDemand = true
                });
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
            consult.Status = ConsultRecord.Started;
            VideoConsultId = consult.ConsultId;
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
