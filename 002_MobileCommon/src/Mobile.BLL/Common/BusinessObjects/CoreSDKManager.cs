/*
 * Wraps a native mobile SDK behind one process-wide instance. It sets the SDK's API key and
 * colours from app manifest meta-data, logs in with a token from a core-services check, and
 * forwards consult, message-center and video requests to the SDK. Each SDK call gets a Java
 * listener that turns the SDK's success or failure callback into a C# Action. Synchronous
 * exceptions go to the same Action with code -1 and are also sent to a remote log through
 * LogSDKError. Refresh fetches consults as a JSON array and ParseConsults sorts them by status
 * into five lists, which the count and Get*Consult methods read; those lists stay empty until a
 * Refresh succeeds.
 */
using Android.Runtime;
using Android.Content;
using Android.OS;
using Java.Lang;
using MobileSDK;
using MobileSDK.Consult;
using System;
using Org.Json;
using System.Threading;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using Android.App;
using System.Collections.Generic;
using Mobile.Util.Common.Logging;
using Newtonsoft.Json;

using Mobile.SAL.Common.DataTransferObjects.Response;

using Exception = System.Exception;

namespace Mobile.BLL.Common.BusinessObjects
{
    using MobileSDK = global::MobileSDK.MobileSDK;
    // Used to handle deserializing consult json from the SDK
    class SDKConsult
    {
        /// <summary>
        /// Property names match the SDK's snake_case JSON keys so Json.NET can map them by name
        /// without attributes.
        /// </summary>
        public string consult_type { get; set; }
        public string status { get; set; }
        public int consult_id { get; set; }

        public string communication_method { get; set; }
        public DateTime requested_date { get; set; }

        public bool is_on_demand { get; set; }
        public SDKPerson provider { get; set; }

        /// <summary>
        /// Status checks use string.Equals, an exact ordinal match, so "locked" in lower case would
        /// not count as Locked.
        /// </summary>
        public bool IsStatusLocked { get { return this.status.Equals("Locked"); } }
        public bool IsStatusStarted { get { return this.status.Equals("Started"); } }
        public bool IsStatusRequested { get { return this.status.Equals("Requested"); } }
        public bool IsStatusProposed { get { return this.status.Equals("Proposed"); } }
        public bool IsStatusCanceled { get { return this.status.Equals("Canceled"); } }
        public bool IsStatusUnknown { get { return this.status.Equals("Unknown"); } }
    }

    class SDKPerson
    {
        public string first_name { get; set; }
        public string last_name { get; set; }
    }

    /// <summary>
    /// App-facing copy of an SDK consult, built by ParseConsults; the provider becomes one display
    /// string.
    /// </summary>
    public class CoreConsult
    {
        public string Status { get; set; }
        public int ConsultId { get; set; }
        public string CommunicationMethod { get; set; }
        public DateTime RequestedDate { get; set; }

        /// <summary>
        /// ParseConsults never sets this, so consults built from the SDK list leave it null.
        /// </summary>
        public List<DateTime> ProposedDates { get; set; }
        public string ConsultType { get; set; }

        public string Provider { get; set; }

        /// <summary>
        /// Exact, case-sensitive match on the communication method; any other value, or null, gives
        /// false.
        /// </summary>
        public bool IsVideoConsult
        {
            get
            {
                return this.CommunicationMethod == "Video";
            }
        }

        public override string ToString()
        {
            // Json.NET also writes get-only properties, so the JSON includes IsVideoConsult; used
            // in the debug log lines of ParseConsults.
            return JsonConvert.SerializeObject(this);
        }
    }

    /// <summary>
    /// Singleton: the private constructor and the static readonly field mean every caller shares
    /// the same consult lists.
    /// </summary>
    public class CoreSDKManager
    {
        private CoreSDKManager()
        { }

        private static readonly CoreSDKManager _instance = new CoreSDKManager();
        public static CoreSDKManager Instance { get { return _instance; } }

        public const string MOBILESDK_DEV_KEY = "com.dorvora.mobilesdk.devapikey";
        public const string MOBILESDK_PROD_KEY = "com.dorvora.mobilesdk.prodapikey";
        #region fields

        /// <summary>
        /// Filled only by ParseConsults and cleared at the start of each successful Refresh, so the
        /// five lists reflect the latest consult list fetched.
        /// </summary>
        private List<CoreConsult> _requestedConsults = new List<CoreConsult>();
        private List<CoreConsult> _lockedConsults = new List<CoreConsult>();
        private List<CoreConsult> _proposedConsults = new List<CoreConsult>();
        private List<CoreConsult> _canceledConsults = new List<CoreConsult>();
        private List<CoreConsult> _unknownConsults = new List<CoreConsult>();

        private string RSAKey = "<RSA key>";

        #endregion fields

        #region listeners

        /// <summary>
        /// Inherits Java.Lang.Object so the SDK's Java side can hold and call it; it adapts the SDK
        /// callback to an Action of (success, code, error).
        /// </summary>
        internal class SDKListener : Java.Lang.Object, MobileSDK.IOnCompleteListener
        {
            readonly Action<bool, int, string> _onCompletion;
            public SDKListener(Action<bool, int, string> onCompletion)
            {
                this._onCompletion = onCompletion;
            }

            public void OnFailure(int code, string error)
            {
                Logger.Instance.Debug("SDK operation failed: {0}:{1}", code, error);
                // A null callback is tolerated; the failure is still logged.
                _onCompletion?.Invoke(false, code, error);
            }

            public void OnSuccess()
            {
                Logger.Instance.Debug("SDK operation succeeded!");
                // Success is reported with code 0 and no error text, so callers can rely on the
                // flag alone.
                _onCompletion?.Invoke(true, 0, null);
            }
        }

        /// <summary>
        /// Same bridge for SDK calls that return a JSON array; the failure code is logged but not
        /// passed on, only the error text.
        /// </summary>
        internal class SDKListenerWithJSONArray : Java.Lang.Object, MobileSDK.IOnCompleteWithJSONArrayListener
        {
            readonly Action<bool, JSONArray, string> _onCompletion;
            public SDKListenerWithJSONArray(Action<bool, JSONArray, string> onCompletion)
            {
                this._onCompletion = onCompletion;
            }

            public void OnFailure(int code, string error)
            {
                Logger.Instance.Debug("SDK operation failed: {0}:{1}", code, error);
                // On failure the array argument is null, so callers must check the flag before
                // touching it.
                _onCompletion?.Invoke(false, null, error);
            }


            public void OnSuccess(JSONArray data)
            {
                Logger.Instance.Debug("SDK operation with json array succeeded!");
                _onCompletion?.Invoke(true, data, null);
            }
        }

        #endregion listeners

        #region core consult sdk

        /// <summary>
        /// Reads a string from the application's manifest meta-data; returns null if the package
        /// manager, the meta-data bundle or the key itself is missing.
        /// </summary>
        private string GetApiKey(string keyName)
        {
            string apiKey = null;
            var packageManager = Application.Context.PackageManager;
            if (packageManager != null)
            {
                var applicationInfo = packageManager.GetApplicationInfo(Application.Context.PackageName, global::Android.Content.PM.PackageInfoFlags.MetaData);
                if (applicationInfo?.MetaData != null)
                {
                    apiKey = applicationInfo.MetaData.GetString(keyName);
                }
            }

            return apiKey;
        }

        /// <summary>
        /// The colour arguments are resource ids, resolved through context.GetColor and boxed as
        /// Java Integers; a null id passes null so the SDK keeps its own colour for that slot.
        /// </summary>
        public void Init(Context context, string sdk_server, int? primary = null, int? secondary = null, int? tertiary = null, int? error = null)
        {
            string prodKey = GetApiKey(MOBILESDK_PROD_KEY);
            // A key that is empty, absent or still holds the unreplaced build placeholder is not
            // set; the colours below are applied either way.
            if (!string.IsNullOrWhiteSpace(prodKey) && !prodKey.Contains("{{MOBILE_SDK_PROD_KEY}}"))
            {
                MobileSDK.GetInstance(context).SetApiKey(prodKey);
            }
            else
            {
                Logger.Instance.Debug("Skipping Mobile SDK initialization.");
            }

            MobileSDK.GetInstance(context).SetColors(primary.HasValue ? new Integer(context.GetColor(primary.Value)) : null,
                                                    secondary.HasValue ? new Integer(context.GetColor(secondary.Value)) : null,
                                                    tertiary.HasValue ? new Integer(context.GetColor(tertiary.Value)) : null,
                                                    error.HasValue ? new Integer(context.GetColor(error.Value)) : null);
        }

        /// <summary>
        /// Runs the core-services check on a thread-pool thread, so OnCompletion may be called off
        /// the UI thread and after this method returns.
        /// </summary>
        public void Login(Context context, Action<bool, int, string> OnCompletion)
        {
            try
            {
                // The lambda is async void; the inner try catches failures of the awaited check,
                // while the outer try only covers queuing the work item.
                ThreadPool.QueueUserWorkItem(async state =>
                {
                    try
                    {
                        var response = await Mobile.BLL.Common.BusinessObjects.PatientDetails.VerifyCoreServices();
                        // Login proceeds only when the call succeeded and the account has core
                        // services; the returned encrypted string is used as the SDK login token.
                        if (response.Successful && response.DorvoraCoreServices.HasCoreServices)
                        {
                            LoginWithToken(context, response.DorvoraCoreServices.EncryptedRSAString, OnCompletion);
                        }
                        else
                        {
                            OnCompletion?.Invoke(false, -1, "Core services verification failed.");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error(ex, "Exception verifying core services.");
                        OnCompletion?.Invoke(false, -1, "Exception verifying core services.");
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Exception verifying core services.");
                OnCompletion?.Invoke(false, -1, "Exception verifying core services.");
            }
        }

        /// <summary>
        /// The SDK reports the login result through the listener later; only an exception thrown by
        /// the call itself is reported here, with code -1.
        /// </summary>
        public void LoginWithToken(Context context, string token, Action<bool, int, string> OnCompletion)
        {
            try
            {
                MobileSDK.GetInstance(context).LoginWithToken(token, new SDKListener(OnCompletion));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Exception logging in to SDK.");
                OnCompletion?.Invoke(false, -1, "MobileSDK: login exception");
                try
                {
                    var errorValues = new Dictionary<string, string>();
                    errorValues.Add("Method", "LoginWithToken");
                    // The token itself never reaches the remote log; only whether it was empty is
                    // recorded.
                    errorValues.Add("Param: token", string.IsNullOrEmpty(token) ? "<empty>" : "<redacted>");
                    LogSDKError("Login to core mobile sdk failed", "error", errorValues, ex);
                }
                catch (System.Exception) { }
            }
        }

        /// <summary>
        /// No callback: a failed logout is only logged locally and remotely.
        /// </summary>
        public void Logout(Context context)
        {
            try
            {
                MobileSDK.GetInstance(context).Logout();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Mobile SDK logout failed.");
                try
                {
                    var errorValues = new Dictionary<string, string>();
                    errorValues.Add("Method", "Logout");
                    LogSDKError("Logout from core mobile sdk failed", "error", errorValues, ex);
                }
                catch (System.Exception) { }
            }
        }

        /// <summary>
        /// Private; Refresh is the caller that turns this raw JSON array into sorted consult lists.
        /// </summary>
        private void GetConsults(Context context, Action<bool, JSONArray, string> onCompletion)
        {
            try
            {
                MobileSDK.GetInstance(context).GetConsults(new SDKListenerWithJSONArray(onCompletion));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Mobile SDK get consults failed.");
                onCompletion?.Invoke(false, null, "Mobile SDK get constults failed.");
                try
                {
                    var errorValues = new Dictionary<string, string>();
                    errorValues.Add("Method", "GetConsults");
                    LogSDKError("Failed to access core mobile sdk consults", "error", errorValues, ex);
                }
                catch (System.Exception) { }
            }
        }

        /// <summary>
        /// Same pattern as GetConsults for the SDK's message list, with its own log text.
        /// </summary>
        private void GetMessages(Context context, Action<bool, JSONArray, string> onCompletion)
        {
            try
            {
                MobileSDK.GetInstance(context).GetMessages(new SDKListenerWithJSONArray(onCompletion));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Mobile SDK get messages failed.");
                onCompletion?.Invoke(false, null, "Mobile SDK get messages failed.");
                try
                {
                    var errorValues = new Dictionary<string, string>();
                    errorValues.Add("Method", "GetMessages");
                    LogSDKError("Failed to access core mobile sdk messages", "error", errorValues, ex);
                }
                catch (System.Exception) { }
            }
        }

        /// <summary>
        /// Opens the SDK's message center; the result arrives through the listener, or with code -1
        /// if the call throws.
        /// </summary>
        public void MessageCenter(Context context, Action<bool, int, string> onCompletion)
        {
            try
            {
                MobileSDK.GetInstance(context).MessageCenter(new SDKListener(onCompletion));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Mobile SDK message center failed.");
                onCompletion?.Invoke(false, -1, "Mobile SDK message center failed.");
                try
                {
                    var errorValues = new Dictionary<string, string>();
                    errorValues.Add("Method", "MessageCenter");
                    LogSDKError("Failed to access core mobile sdk message center", "error", errorValues, ex);
                }
                catch (System.Exception) { }
            }
        }

        /// <summary>
        /// Asks the SDK to start a consult request; errors follow the same -1 and remote-log
        /// pattern as the other calls.
        /// </summary>
        public void RequestConsult(Context context, Action<bool, int, string> onCompletion)
        {
            try
            {
                MobileSDK.GetInstance(context).RequestConsult(new SDKListener(onCompletion));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Mobile SDK request consult failed.");
                onCompletion?.Invoke(false, -1, "Mobile SDK request constult failed.");
                try
                {
                    var errorValues = new Dictionary<string, string>();
                    errorValues.Add("Method", "RequestConsult");
                    LogSDKError("Failed to request core mobile sdk consult", "error", errorValues, ex);
                }
                catch (System.Exception) { }
            }
        }

        /// <summary>
        /// OnCompletion takes no arguments and is called on both success and failure, so callers
        /// cannot tell from it whether the lists were updated.
        /// </summary>
        public void Refresh(Context context, Action OnCompletion)
        {
            Logger.Instance.Debug("Core SDK Refresh");
            GetConsults(context,
                        (bool getConsultsCompleted, JSONArray consults, string getConsultsError) =>
                        {
                            Logger.Instance.Debug("getConsultsCompleted - " + getConsultsCompleted.ToString());
                            if (getConsultsCompleted)
                            {
                                var consultsList = new List<SDKConsult>();
                                // A successful call with a null array leaves the list empty, and
                                // ParseConsults then clears all five lists.
                                if (consults != null)
                                {
                                    consultsList = JsonConvert.DeserializeObject<List<SDKConsult>>(consults.ToString());
                                    Logger.Instance.Debug("CoreSDKManager : Refresh : consultsList" + consults.ToString());
                                }
                                foreach (var c in consultsList)
                                {
                                    Logger.Instance.Debug("CoreSDKManager : Refresh : status - " + c.status +
                                        "  consult type - " + c.consult_type + "  date - " + c.requested_date.ToString());
                                }
                                Logger.Instance.Debug("Consult count: " + consultsList.Count.ToString());
                                // Lists are replaced only on success; on failure the lists from
                                // the last successful refresh stay in place.
                                ParseConsults(consultsList);
                                OnCompletion?.Invoke();
                            }
                            else
                            {
                                Logger.Instance.Error("Failed to get consults from SDK: " + getConsultsError);
                                // The caller is told before the remote error entry is queued.
                                OnCompletion?.Invoke();
                                try
                                {
                                    var errorValues = new Dictionary<string, string>();
                                    errorValues.Add("Method", "Refresh - GetConsults");
                                    errorValues.Add("Error", getConsultsError);
                                    LogSDKError("Failed to refresh core mobile sdk consults", "error", errorValues, null);
                                }
                                catch (System.Exception) { }
                            }
                        });
        }

        /// <summary>
        /// Starts video through the SDK without a consult id, leaving the choice of consult to the
        /// SDK.
        /// </summary>
        public void StartVideoConsult(Context context, Action<bool, int, string> onCompletion)
        {
            try
            {
                MobileSDK.GetInstance(context).StartVideo(new SDKListener(onCompletion));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Mobile SDK start consult failed.");
                onCompletion?.Invoke(false, -1, "Mobile SDK start constult failed.");
                try
                {
                    var errorValues = new Dictionary<string, string>();
                    errorValues.Add("Method", "StartVideoConsult");
                    LogSDKError("Failed to start core mobile sdk video consult", "error", errorValues, null);
                }
                catch (System.Exception) { }
            }
        }

        /// <summary>
        /// Same as the overload above but names the consult; the id is also added to the remote
        /// error entry.
        /// </summary>
        public void StartVideoConsult(int consultId, Context context, Action<bool, int, string> onCompletion)
        {
            try
            {
                MobileSDK.GetInstance(context).StartVideo(consultId, new SDKListener(onCompletion));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Mobile SDK start consult failed.");
                onCompletion?.Invoke(false, -1, "Mobile SDK start constult failed.");
                try
                {
                    var errorValues = new Dictionary<string, string>();
                    errorValues.Add("Method", "StartVideoConsult");
                    errorValues.Add("ConsultId", consultId.ToString());
                    LogSDKError("Failed to start core mobile sdk video consult", "error", errorValues, null);
                }
                catch (System.Exception) { }
            }
        }

        #endregion core consult sdk

        /// <summary>
        /// Logs the raw list size, then counts entries whose Status is "Requested"; since
        /// ParseConsults adds only such entries here, both numbers match.
        /// </summary>
        public int RequestedMessageCount()
        {
            Logger.Instance.Debug("CoreSDKManager : RequestedMsgCount : " + _requestedConsults.Count.ToString());
            return _requestedConsults.FindAll(x => x.Status.Equals("Requested")).Count;
        }

        /// <summary>
        /// Holds both Locked and Started consults, so this count covers the two statuses.
        /// </summary>
        public int LockedMessageCount()
        {
            return _lockedConsults.Count;
        }

        public int ProposedMessageCount()
        {
            return _proposedConsults.Count;
        }

        public int CanceledMessageCount()
        {
            return _canceledConsults.Count;
        }

        public int UnknownMessageCount()
        {
            return _unknownConsults.Count;
        }

        /// <summary>
        /// The index must be from 0 to RequestedMessageCount() - 1; anything else makes the List
        /// indexer throw ArgumentOutOfRangeException.
        /// </summary>
        public CoreConsult GetRequestedConsult(int index)
        {
            return _requestedConsults[index];
        }

        /// <summary>
        /// Same index rule as above, against LockedMessageCount.
        /// </summary>
        public CoreConsult GetLockedConsult(int index)
        {
            return _lockedConsults[index];
        }

        public CoreConsult GetProposedConsult(int index)
        {
            return _proposedConsults[index];
        }

        public CoreConsult GetCanceledConsult(int index)
        {
            return _canceledConsults[index];
        }

        public CoreConsult GetUnknownConsult(int index)
        {
            return _unknownConsults[index];
        }


        /// <summary>
        /// consults is enumerated twice, once for logging and once for sorting, so the caller
        /// passes a materialised list.
        /// </summary>
        private void ParseConsults(IEnumerable<SDKConsult> consults)
        {
            // All lists are cleared first, so a consult missing from the new data disappears from
            // the counts.
            _requestedConsults.Clear();
            _lockedConsults.Clear();
            _proposedConsults.Clear();
            _canceledConsults.Clear();
            _unknownConsults.Clear();

            foreach (var c in consults)
            {
                Logger.Instance.Debug("CoreSDKManager : Refresh : status - " + c.status +
                    "\u00A0 consult type - " + c.consult_type + "\u00A0 consult id - " + c.consult_id.ToString());
            }

            foreach (var inputConsult in consults)
            {
                // Provider name is first and last name joined by one space, e.g. first "A" and
                // last "B" give "A B"; a missing provider gives null.
                string providerName = (inputConsult.provider != null) ? inputConsult.provider.first_name + " " + inputConsult.provider.last_name : null;
                CoreConsult outputConsult = new CoreConsult
                {
                    ConsultId = inputConsult.consult_id,
                    Status = inputConsult.status,
                    CommunicationMethod = inputConsult.communication_method,
                    ConsultType = inputConsult.consult_type,
                    RequestedDate = inputConsult.requested_date,
                    Provider = providerName
                };

                // Each consult goes into at most one list. For example, statuses Requested,
                // Started and Completed give one requested, one locked and none for Completed,
                // which matches no branch and is dropped.
                if (inputConsult.IsStatusRequested)
                {
                    this._requestedConsults.Add(outputConsult);
                    Logger.Instance.Debug("ParseConsults : Requested consult " + outputConsult);
                }
                else if (inputConsult.IsStatusLocked || inputConsult.IsStatusStarted)
                {
                    this._lockedConsults.Add(outputConsult);
                    Logger.Instance.Debug("ParseConsults : " + inputConsult.status + " consult" + outputConsult);
                }
                else if (inputConsult.IsStatusProposed)
                {
                    this._proposedConsults.Add(outputConsult);
                    Logger.Instance.Debug("ParseConsults : Proposed consult" + outputConsult);
                }
                else if (inputConsult.IsStatusCanceled)
                {
                    this._canceledConsults.Add(outputConsult);
                    Logger.Instance.Debug("ParseConsults : Canceled consult" + outputConsult);
                }
                else if (inputConsult.IsStatusUnknown)
                {
                    this._unknownConsults.Add(outputConsult);
                    Logger.Instance.Debug("ParseConsults : Unknown consult" + outputConsult);
                }
            }
        }

        #region DecodeX509PublicKey

        /// <summary>
        /// Strips the PEM header and footer so only the base64 body remains;
        /// Convert.FromBase64String skips the remaining line breaks.
        /// </summary>
        private string GetKey()
        {
            return this.RSAKey.Replace("-----BEGIN PUBLIC KEY-----", "").Replace("-----END PUBLIC KEY-----", "");
        }

        /// <summary>
        /// Returns false on any length difference, which also covers ReadBytes returning fewer
        /// bytes near the end of the stream; otherwise compares byte by byte.
        /// </summary>
        private bool CompareBytearrays(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
                return false;
            int i = 0;
            foreach (byte c in a)
            {
                if (c != b[i])
                    return false;
                i++;
            }
            return true;
        }

        /// <summary>
        /// Builds a provider from the embedded public key and encrypts the ASCII bytes of input;
        /// false selects PKCS#1 v1.5 padding rather than OAEP, and the ciphertext is returned as
        /// base64.
        /// </summary>
        private string RSAEncrypt(string input)
        {
            return Convert.ToBase64String(DecodeX509PublicKey(Convert.FromBase64String(GetKey()))
                .Encrypt(Encoding.ASCII.GetBytes(input), false));
        }

        /// <summary>
        /// Walks the DER bytes of a public key by hand, checking each expected tag and skipping
        /// length bytes; any mismatch or read error returns null instead of throwing.
        /// </summary>
        RSACryptoServiceProvider DecodeX509PublicKey(byte[] x509key)
        {
            // encoded OID sequence for RSA Encryption (PKCS #1)
            byte[] SeqOID = { 0x30, 0x0D, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 
                                0x01, 0x01, 0x05, 0x00 };

            // variables
            byte[] seq = new byte[15];
            // BinaryReader reads multi-byte values little-endian, which is why the tag checks
            // below compare against byte-swapped constants.
            BinaryReader reader = new(new MemoryStream(x509key)); //wrap Memory Stream with BinaryReader for easy reading
            ushort twobytes = 0;
            try
            {
                twobytes = reader.ReadUInt16();
                if (twobytes == 0x8130)         //data read as little endian order (actual data order for Sequence is 30 81)
                    reader.ReadByte();          //advance 1 byte
                else if (twobytes == 0x8230)
                    reader.ReadInt16();         //advance 2 bytes
                else
                    return null;

                // ReadBytes returns a new array, so the 15-byte buffer allocated above is simply
                // replaced.
                seq = reader.ReadBytes(15);     //read the Sequence OID
                if (!CompareBytearrays(seq, SeqOID))    //make sure Sequence for OID is correct
                    return null;

                twobytes = reader.ReadUInt16();
                if (twobytes == 0x8103)         //data read as little endian order (actual data order for Bit String is 03 81)
                    reader.ReadByte();          //advance 1 byte
                else if (twobytes == 0x8203)
                    reader.ReadInt16();         //advance 2 bytes
                else
                    return null;

                // The bit string's first content byte counts unused bits and must be zero here.
                if (reader.ReadByte() != 0x00)           //expect null byte next
                    return null;

                twobytes = reader.ReadUInt16();
                if (twobytes == 0x8130)         //data read as little endian order (actual data order for Sequence is 30 81)
                    reader.ReadByte();          //advance 1 byte
                else if (twobytes == 0x8230)
                    reader.ReadInt16();         //advance 2 bytes
                else
                    return null;

                twobytes = reader.ReadUInt16();
                byte lowbyte = 0x00;
                byte highbyte = 0x00;

                if (twobytes == 0x8102)         //data read as little endian order (actual data order for Integer is 02 81)
                    lowbyte = reader.ReadByte();    // read next bytes which is bytes in modulus
                else if (twobytes == 0x8202)
                {
                    highbyte = reader.ReadByte();   //advance 2 bytes
                    lowbyte = reader.ReadByte();
                }
                else
                    return null;
                // The one or two length bytes are placed little-endian into an int. For example,
                // high 0x01 and low 0x01 give 257; if the modulus starts with a zero byte, as
                // checked below, 256 bytes are read.
                byte[] modint = { lowbyte, highbyte, 0x00, 0x00 };   //reverse byte order since asn.1 key uses big endian order
                int modsize = BitConverter.ToInt32(modint, 0);

                // Peeks at the first modulus byte by reading it and seeking back one byte, so the
                // next read starts at the same place when the byte is kept.
                byte firstbyte = reader.ReadByte();
                reader.BaseStream.Seek(-1, SeekOrigin.Current);

                if (firstbyte == 0x00)
                {   //if first byte (highest order) of modulus is zero, don't include it
                    reader.ReadByte();  //skip this null byte
                    modsize -= 1;   //reduce modulus buffer size by 1
                }

                byte[] modulus = reader.ReadBytes(modsize); //read the modulus bytes

                if (reader.ReadByte() != 0x02)           //expect an Integer for the exponent data
                    return null;
                // A single length byte is read for the exponent and then that many bytes are taken
                // as the exponent value.
                int expbytes = reader.ReadByte();        // should only need one byte for actual exponent data (for all useful values)
                byte[] exponent = reader.ReadBytes(expbytes);

                // ---------  create RSACryptoServiceProvider instance and initialize with public key -----
                RSACryptoServiceProvider RSA = new RSACryptoServiceProvider();
                // Only Modulus and Exponent are set, so the provider holds a public key only and
                // can encrypt but not decrypt.
                RSAParameters RSAKeyInfo = new RSAParameters();
                RSAKeyInfo.Modulus = modulus;
                RSAKeyInfo.Exponent = exponent;
                RSA.ImportParameters(RSAKeyInfo);

                return RSA;
            }
            catch (Exception)
            {
                // Truncated or malformed input surfaces here as an EndOfStreamException or similar
                // and becomes null.
                return null;
            }

            finally { reader.Close(); }

        }

        /// <summary>
        /// Adds the exception's message and stack trace to errorValues under fixed keys, then sends
        /// the entry on a thread-pool thread, so this returns before the send completes.
        /// </summary>
        public void LogSDKError(string error, string severity, Dictionary<string, string> errorValues, Exception ex = null)
        {
            try
            {
                while (ex != null)
                {
                    errorValues.Add("Exception", ex.Message);
                    errorValues.Add("StackTrace", ex.StackTrace);
                    ex = ex.InnerException;
                }
            }
            catch (System.Exception) { }

            // The async lambda is not awaited by anyone; a failure inside LogGenericMessage is not
            // seen by this method's caller.
            ThreadPool.QueueUserWorkItem(async state =>
            {
                await UserAccount.LogGenericMessage(severity, error, errorValues);
            });
        }
        #endregion DecodeX509PublicKey
    }
}
