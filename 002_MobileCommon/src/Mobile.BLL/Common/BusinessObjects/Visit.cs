/*
 * Holds the client-side state of one patient visit as the user moves through its steps, and wraps
 * the remote calls that create, update, pay for, join and log that visit. Most instance methods
 * build a fresh PatientVisitService, BillingService or EventService from the User.Instance
 * credentials, await the call, and copy data into this object's properties only when the response
 * reports success. Static methods forward their call and leave no visit state behind. Initialize
 * loads the lookup lists (States, Patients, VisitReasons) and consent texts, and the UI stores its
 * choices in the Current* properties, which BuildUpdateVisitRequest and BuildConfirmVisitRequest
 * read when sending. The validators return ValidationContainer results for the visit and payment
 * forms.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Android.App;
using Mobile.BLL.Common.Validation;
using Mobile.DOL.Common;
using System;
using System.Threading.Tasks;
using Mobile.SAL.Common.ServiceAccess;
using Mobile.SAL.Common.DataTransferObjects.Response;
using Mobile.SAL.Common.DataTransferObjects.Request;
using Mobile.Util.Common.Validation;
using Mobile.Util.Common.Hardware;
using Newtonsoft.Json.Serialization;
using Mobile.Util.Common.Logging;
using Mobile.Util.Common.Localization;

namespace Mobile.BLL.Common.BusinessObjects
{
  /// <summary>
  /// Marked serializable, and it has a Json.NET error callback further down, so a visit can be
  /// persisted and restored. Keep new state in properties if it must survive that round trip.
  /// </summary>
  [Serializable]
  public class Visit
  {
    #region Properties

    /// <summary>
    /// Backing field for CurrentStep. The constructor writes it directly so that building a Visit
    /// raises no step-changed event.
    /// </summary>
    eVisitStep _currentStep;
    /// <summary>
    /// Each assignment raises OnEvisitStepChanged with the new step, even when the value has not
    /// changed, so listeners must tolerate repeated notifications for the same step.
    /// </summary>
    public eVisitStep CurrentStep
    {
      get
      {
        return _currentStep;
      }
      set
      {
        _currentStep = value;
        if (OnEvisitStepChanged != null)
        {
          OnEvisitStepChanged(this, new eVisitStepChangedEventArgs(_currentStep));
        }
      }
    }

    /// <summary>
    /// Raised from the CurrentStep setter. With no subscribers the setter only stores the value.
    /// </summary>
    public event eVisitStepListener OnEvisitStepChanged;
    /// <summary>
    /// Starts every list that lookups read with an empty list, so StateById and
    /// PatientsWithoutActiveVisits return null or an empty result before Initialize runs instead of
    /// throwing. PregnancyInfo is also created up front, which lets BuildUpdateVisitRequest read
    /// its answers without a null check on it.
    /// </summary>
    public Visit()
    {
      VisitReasons = new List<VisitReason>();
      Patients = new List<Patient>();
      States = new List<State>();
      PregnancyInfo = new PregnancyInfo();

      //default to first step
      _currentStep = eVisitStep.VISIT_LOCATION;
    }

    /// <summary>
    /// Has a private setter, so only GetWaitingRoomAdvertisements sets this and AdVideo.
    /// </summary>
    public AdvertisementImage AdImage { get; private set; }
    public AdvertisementVideo AdVideo { get; private set; }
    /// <summary>
    /// The Current* properties hold the user's choices from the visit steps.
    /// BuildUpdateVisitRequest copies each one that is not null into the outgoing request.
    /// </summary>
    public Patient CurrentPatient { get; set; }
    public int? CurrentHeight { get; set; }
    public int? CurrentWeight { get; set; }
    public State CurrentState { get; set; }
    public string CurrentContactNumber { get; set; }
    public VisitReason CurrentReason { get; set; }
    public Pharmacy CurrentPharmacy { get; set; }
    public PaymentOption CurrentPaymentOption { get; set; }
    public Billing CurrentBilling { get; set; }
    public PatientDetails CurrentPatientDetails { get; set; }
    /// <summary>
    /// A null fee is not treated as zero. UserRequiresBillingAuthorization returns true for null,
    /// and BuildConfirmVisitRequest's zero-fee branch skips it.
    /// </summary>
    public decimal? CurrentVisitFee { get; set; }
    public string CurrentCouponCode { get; set; }
    public VisitParticipant CurrentInvitedParticipant { get; set; }
    public Provider CurrentProvider { get; set; }
    public DateTime? CurrentLastDoctorVisitDate { get; set; }
    public string CurrentCommunicationMethod { get; set; }
    public ServiceLine CurrentServiceLine { get; set; }
    public string ServiceLineNameOptimizedScheduledVisit { get; set; }
    public string CurrentServiceLineId { get; set; }
    public List<ServiceLine> ServiceLines { get; set; }
    public string RequestingPerson { get; set; }
    public DateTime? ScheduledVisitEndTime { get; set; }
    public DateTime? ScheduledVisitStartTime { get; set; }
    public bool? CurrentNotifyPrimaryCare { get; set; }
    public List<PatientRetailInsuranceInfo> PatientRetailInsurances { get; set; }
    public PatientRetailInsuranceInfo CurrentInsurance { get; set; }
    public bool RetailInsuranceCaptureEnabled { get; set; }
    public bool IgnoreStateLicense { get; set; }
    public bool? ServiceLineVisitConsentEnabled { get; set; }

    public string ServiceLineVisitConsentText { get; set; }

    public bool CreatedFromExternalSource { get; set; }
    public List<PregnancyAnswer> PregnancyAnswers { get; set; }
    public PregnancyInfo PregnancyInfo { get; set; }

    /// <summary>
    /// Equals is called on the constant, so a null CurrentCommunicationMethod gives false rather
    /// than an exception. The match ignores case, so "Phone" and "PHONE" both count.
    /// </summary>
    public bool IsPhoneVisit
    {
      get
      {
        return COMMUNICATION_METHOD_PHONE.Equals(CurrentCommunicationMethod, StringComparison.OrdinalIgnoreCase);
      }
    }
    /// <summary>
    /// Same pattern as IsPhoneVisit, matching the video constant. Both properties are false when no
    /// method has been chosen.
    /// </summary>
    public bool IsVideoVisit
    {
      get
      {
        return COMMUNICATION_METHOD_VIDEO.Equals(CurrentCommunicationMethod, StringComparison.OrdinalIgnoreCase);
      }
    }

    public List<VisitReason> VisitReasons { get; set; }
    public string UriVisitImages { get; set; }
    public List<PatientVisitImage> PatientVisitImages { get; set; }
    public List<Patient> Patients { get; set; }
    public List<State> States { get; set; }
    public Patient UserPatient { get; set; }
    public string TermsAndConditionsUrl { get; set; }
    public string PrivacyPolicyUrl { get; set; }
    public string ConsentStatement { get; set; }
    public string ConsentStringOne { get; set; }
    public string ConsentStringTwo { get; set; }
    public bool LimitVisitsToRequestingPerson { get; set; }
    public bool VisitRequestsRestricted { get; set; }
    public string VisitRequestRestrictionTitle { get; set; }
    public string VisitRequestRestrictionMessage { get; set; }
    public bool DisplayOtherReasonDetails { get; set; }
    public string OtherReasonDetails { get; set; }
    public bool IsVisitPreventedWithoutVideo { get; set; }
    public bool IsSelectProviderQuestionEnabled { get; set; }
    public bool IsLastDoctorVisitQuestionEnabled { get; set; }
    public bool DisplayMessageForScheduledVisitConnectPeriod { get; set; }
    public bool DisplayMessageForScheduledVisitWarningPeriod { get; set; }
    public bool PharmacySelectionRequired { get; set; }
    public bool AllStatesRequireVideo { get; set; }
    public bool VideoCapable { get; set; }
    public bool MicCapable { get; set; }

    public static readonly float MAX_PHOTO_UPLOAD_WIDTH = 1920;
    public static readonly float MAX_PHOTO_UPLOAD_HEIGHT = 1920;
    public PatientVisit PatientVisit { get; set; }
    public VideoProvider VideoProvider { get; set; }
    public Doctor Doctor { get; set; }
    public string PatientExamClientProviderOnDemandVisitMessage { get; set; }
    public string PatientExamDorvoraProviderOnDemandVisitMessage { get; set; }
    public List<VisitParticipant> Participants { get; set; }
    public string ParticipantToken { get; set; }
    public VisitParticipant InvitedParticipant { get; set; }
    public UpdateVisitRequest VisitData { get; set; }

    /// <summary>
    /// A visit counts as created only once a PatientVisit exists and its encrypted id is not blank.
    /// A PatientVisit holding an empty or whitespace id is treated as not created.
    /// </summary>
    public bool IsVisitCreated
    {
      get
      {
        return (PatientVisit != null && !string.IsNullOrWhiteSpace(PatientVisit.PatientVisitIdEncrypted));
      }
    }

    /// <summary>
    /// False whenever PatientVisit has not been set. This property switches CancelDialogDescription
    /// and the scheduled branch of BuildUpdateVisitRequest.
    /// </summary>
    public bool IsScheduledVisit
    {
      get
      {
        return (PatientVisit != null && PatientVisit.IsFutureVisit);
      }
    }

    public string ScheduledVisitLeaveDialogDescription { get; set; }

    public string OnDemandVisitCancellDialogMessage { get; set; }

    /// <summary>
    /// Picks the leave-scheduled-visit text for future visits and the cancel-on-demand text
    /// otherwise. Initialize fills both texts, falling back to localized defaults. Before
    /// Initialize succeeds, the chosen text can be null.
    /// </summary>
    public string CancelDialogDescription
    {
      get
      {
        if (!IsScheduledVisit)
          return OnDemandVisitCancellDialogMessage;
        else
          return ScheduledVisitLeaveDialogDescription;
      }
    }

    public PatientDischarge PatientDischarge { get; set; }
    public List<PatientVisit> PatientVisits { get; set; }
    public string CommunicationMethod { get; set; }

    public PatientContact UserContact { get; set; }

    public Receipt Receipt { get; set; }

    public PaymentAuthorization PaymentAuthorization { get; set; }

    public List<PaymentOption> PaymentOptions { get; set; }

    #endregion

    #region Methods

    /// <summary>
    /// Linear search of States. Returns null when no state has that id, including when States is
    /// still the empty list from the constructor.
    /// </summary>
    public State StateById(int id)
    {
      return States.Find((p) => { return p.Id == id; });
    }

    /// <summary>
    /// Matches the abbreviation ignoring case under the current culture, so "tx" finds "TX".
    /// Returns the first match, or null when there is none.
    /// </summary>
    public State StateByAbbreviation(string id)
    {
      return States.Find((p) => { return string.Equals(p.Abbreviation, id, StringComparison.CurrentCultureIgnoreCase); });
    }

    /// <summary>
    /// Same case-insensitive current-culture match as StateByAbbreviation, but against the full
    /// state name.
    /// </summary>
    public State StateByName(string name)
    {
      return States.Find((p) => { return string.Equals(p.Name, name, StringComparison.CurrentCultureIgnoreCase); });
    }

    /// <summary>
    /// Builds a new list on each read and does not cache it. A patient is left out when any entry
    /// in User.Instance.ActiveVisits has the same PatientIdEncrypted. GetVisits and GetActiveVisits
    /// refresh that list.
    /// </summary>
    public List<Patient> PatientsWithoutActiveVisits
    {
      get
      {
        List<Patient> withoutActiveVisitList = new List<Patient>();

        foreach (Patient p in Patients)
        {
          if (User.Instance.ActiveVisits != null)
          {
            // The id match uses ordinary string equality, so it is case-sensitive.
            PatientVisit pv = User.Instance.ActiveVisits.Find((pt) => (pt.PatientIdEncrypted == p.PatientIdEncrypted));

            if (pv == null)
            {
              withoutActiveVisitList.Add(p);
            }
          }
          else
          {
            // When the user has no ActiveVisits list at all, every patient is treated as free to
            // start a visit.
            withoutActiveVisitList.Add(p);
          }

        }

        return withoutActiveVisitList;
      }
    }

    public List<State> ProviderLicensedStates { get; set; }

    /// <summary>
    /// Returns a position in the same array that Years exposes, so the index can select an item in
    /// a list built from Years. Index 0 is the empty entry, the current year is at 1, and a year
    /// outside the 30-year window gives -1. For example, with current year Y, FindYearIndex of Y+2
    /// is 3.
    /// </summary>
    public static int FindYearIndex(string year)
    {
      String[] years = GetYears();

      for (int i = 0; i < years.Length; i++)
      {
        if (years[i] == year)
        {
          return i;
        }
      }

      return -1;
    }

    /// <summary>
    /// Rebuilt on every call from today's date, so the range moves forward when the year changes.
    /// It holds 31 entries: an empty placeholder and then the current year through 29 years ahead.
    /// </summary>
    static String[] GetYears()
    {
      int year = DateTime.Today.Year;

      return new String[] {"", year.ToString(), (year + 1).ToString(), (year + 2).ToString(), (year + 3).ToString(), 
                           (year + 4).ToString(), (year + 5).ToString(), (year + 6).ToString(), (year + 7).ToString(), (year + 8).ToString(), 
                           (year + 9).ToString(), (year + 10).ToString(),  (year + 11).ToString(), (year + 12).ToString(),  (year + 13).ToString(),
                           (year + 14).ToString(), (year + 15).ToString(), (year + 16).ToString(),  (year + 17).ToString(),  (year + 18).ToString(), 
                           (year + 19).ToString(),  (year + 20).ToString(),  (year + 21).ToString(),  (year + 22).ToString(),  (year + 23).ToString(),  (year + 24).ToString(),  (year + 25).ToString(),  (year + 26).ToString(),  (year + 27).ToString(),  (year + 28).ToString(),  (year + 29).ToString() };
    }

    /// <summary>
    /// The empty first entry puts each month at the index equal to its number, so "01" is at 1 and
    /// "12" at 12.
    /// </summary>
    static string[] _months = { "", "01", "02", "03", "04", "05", "06", "07", "08", "09", "10", "11", "12" };
    public static string[] Months
    {
      get
      {
        return _months;
      }
    }

    /// <summary>
    /// Returns a new array from GetYears on each read, so changing the result has no effect on
    /// later reads.
    /// </summary>
    public static string[] Years
    {
      get
      {
        return GetYears();
      }
    }
    /// <summary>
    /// Reads CommunicationMethod, not CurrentCommunicationMethod, so it can disagree with
    /// IsPhoneVisit. Null or blank values return false before the comparison runs, and the match
    /// ignores case.
    /// </summary>
    public bool IsCommunicationMethodPhone
    {
      get
      {
        return
          !string.IsNullOrWhiteSpace(CommunicationMethod) &&
          CommunicationMethod.Equals(PatientVisit.COMMUNICATION_METHOD_PHONE, StringComparison.OrdinalIgnoreCase);
      }
    }

    /// <summary>
    /// This and the other static service wrappers below create a service from User.Instance's user
    /// name and password, forward the arguments, and return the response unchanged without touching
    /// any Visit instance.
    /// </summary>
    public static async Task<ApplyCouponResponse> ApplyCoupon(string visitIdEncrypted, string couponCode)
    {
      User user = User.Instance;
      var patientVisitService = new PatientVisitService(user.UserName, user.Password);
      return await patientVisitService.ApplyCoupon(visitIdEncrypted, couponCode);
    }

    public static async Task<ServiceResponse> SurveyIssued(string visitIdEncrypted)
    {
      User user = User.Instance;
      var patientVisitService = new PatientVisitService(user.UserName, user.Password);
      return await patientVisitService.SurveyIssued(visitIdEncrypted);
    }

    public static async Task<VisitRequestResponse> VisitRequests(string patientIdEncrypted, int visitStateId, string visitType)
    {
      User user = User.Instance;
      var patientVisitService = new PatientVisitService(user.UserName, user.Password);
      return await patientVisitService.VisitRequests(patientIdEncrypted, visitStateId, visitType);
    }

    /// <summary>
    /// Builds the request from this object's current selections first, so every Current* choice and
    /// the scheduled-visit data must be set before calling. The response is returned as is and does
    /// not update this object.
    /// </summary>
    public async Task<UpdateVisitRequestResponse> UpdateVisitRequest(string visitId)
    {
      UpdateVisitRequest request = BuildUpdateVisitRequest();

      User user = User.Instance;
      var patientVisitService = new PatientVisitService(user.UserName, user.Password);

      return await patientVisitService.UpdateVisitRequest(visitId, request);
    }

    /// <summary>
    /// Pass-through to the service with the current user's credentials. The returned response is
    /// not applied to this object.
    /// </summary>
    public async Task<ServiceLineWithRteResponse> UpdateServiceLineWithRTE(string visitId, string serviceLineId)
    {
      User user = User.Instance;
      var patientVisitService = new PatientVisitService(user.UserName, user.Password);

      return await patientVisitService.UpdateServiceLineWithRTE(visitId, serviceLineId);
    }

    /// <summary>
    /// Sends the payment details from BuildConfirmVisitRequest through BillingService rather than
    /// PatientVisitService. CurrentBilling, CurrentPaymentOption and CurrentVisitFee decide what is
    /// sent.
    /// </summary>
    public async Task<ServiceResponse> ConfirmVisitRequest(string visitId)
    {
      ConfirmVisitRequestRequest request = BuildConfirmVisitRequest();

      User user = User.Instance;
      var service = new BillingService(user.UserName, user.Password);

      return await service.ConfirmVisitRequest(visitId, request);
    }

    /// <summary>
    /// The id is optional and defaults to null, which is passed on to the service as is.
    /// </summary>
    public static async Task<GetAverageWaitTimeResponse> GetAverageWaitTime(string patientVisitIdEncrypted = null)
    {
      User user = User.Instance;
      var patientVisitService = new PatientVisitService(user.UserName, user.Password);
      return await patientVisitService.GetAverageWaitTime(patientVisitIdEncrypted);
    }

    /// <summary>
    /// Delegates to the overload with a null state id.
    /// </summary>
    public static async Task<Doctor> GetDoctorOnCall()
    {
      return await GetDoctorOnCall(default(long?));
    }

    /// <summary>
    /// Returns the doctor from the response, or null when the call did not succeed, so callers test
    /// for null rather than checking a response object.
    /// </summary>
    public static async Task<Doctor> GetDoctorOnCall(long? stateId)
    {
      Doctor docOnCall = null;
      User user = User.Instance;
      var patientVisitService = new PatientVisitService(user.UserName, user.Password);

      GetDoctorOnCallResponse response = await patientVisitService.GetDoctorOnCall(stateId);

      if (response.Successful)
      {
        docOnCall = response.DoctorOnCall;
      }

      return docOnCall;
    }

    /// <summary>
    /// Device.Platform is added here, so callers pass only the notification token, video version
    /// and hardware flags.
    /// </summary>
    public static async Task<ServiceResponse> ConfirmVisit(string visitIdEncrypted, string notifToken, string videoPlatformVersion, bool videoCapable, bool micCapable, bool speakerCapable)
    {
      User user = User.Instance;
      var patientVisitService = new PatientVisitService(user.UserName, user.Password);
      return await patientVisitService.ConfirmVisit(visitIdEncrypted, Device.Platform, notifToken, videoPlatformVersion, videoCapable, micCapable, speakerCapable);
    }

    /// <summary>
    /// The isScheduledVisit flag is forwarded to the service as is. The cancel dialog text for each
    /// case comes from CancelDialogDescription.
    /// </summary>
    public static async Task<ServiceResponse> CancelVisit(string visitIdEncrypted, bool isScheduledVisit)
    {
      User user = User.Instance;
      var patientVisitService = new PatientVisitService(user.UserName, user.Password);
      return await patientVisitService.CancelVisit(visitIdEncrypted, isScheduledVisit);
    }

    /// <summary>
    /// forceReschedule defaults to false and is forwarded to the service unchanged.
    /// </summary>
    public static async Task<ServiceResponse> RescheduleVisit(string visitIdEncrypted, bool forceReschedule = false)
    {
      User user = User.Instance;
      var patientVisitService = new PatientVisitService(user.UserName, user.Password);
      return await patientVisitService.RescheduleVisit(visitIdEncrypted, forceReschedule);
    }

    public static async Task<ServiceResponse> SendReminder(string visitIdEncrypted)
    {
      User user = User.Instance;
      var patientVisitService = new PatientVisitService(user.UserName, user.Password);
      return await patientVisitService.SendReminder(visitIdEncrypted);
    }

    /// <summary>
    /// Loads the data the visit steps depend on. On failure no property changes and the response is
    /// still returned, so callers must check Successful. On success every field below is
    /// overwritten, so calling it again refreshes the lists.
    /// </summary>
    public async Task<ServiceResponse> Initialize(string patientVisitIdEncrypted = null)
    {
      User user = User.Instance;
      var patientVisitService = new PatientVisitService(user.UserName, user.Password);

      var response = await (patientVisitService.Initiate(patientVisitIdEncrypted));

      if (response.Successful)
      {
        // An empty or null server message falls back to the localized default, so
        // CancelDialogDescription has text whenever this call succeeds.
        ScheduledVisitLeaveDialogDescription = string.IsNullOrEmpty(response.ScheduledVisitExitMessage) ? SCHEDULED_VISIT_LEAVE_ALERT_DESCRIPTION_DEFAULT : response.ScheduledVisitExitMessage;
        OnDemandVisitCancellDialogMessage = string.IsNullOrEmpty(response.OnDemandVisitExitMessage) ? ONDEMAND_VISIT_CANCEL_ALERT_DESCRIPTION_DEFAULT : response.OnDemandVisitExitMessage;
        // States are sorted by name before they are stored, so any list built from States shows
        // them alphabetically.
        States = response.States.OrderBy((p) => { return p.Name; }).ToList<State>();
        Patients = response.Patients;
        VisitReasons = response.VisitReasons;
        PregnancyAnswers = response.PregnancyAnswers;
        // Surrounding whitespace is trimmed from each URL, and a null URL stays null through the
        // ?. operator.
        TermsAndConditionsUrl = response.TermsAndConditionsUrl?.Trim();
        PrivacyPolicyUrl = response.HipaaUrl?.Trim();

        // Trims each state's own terms and privacy links in place on the State objects received in
        // the response.
        foreach (State state in States) {
          state.TermsAndConditionsUrl = state.TermsAndConditionsUrl?.Trim();
          state.PrivacyPolicyUrl = state.PrivacyPolicyUrl?.Trim();
        }

        // The consent text is built only when the template and both values are present. Otherwise
        // ConsentStatement and the two consent strings keep whatever they held before.
        if (!string.IsNullOrEmpty(response.ConsentString) 
            && !string.IsNullOrEmpty(response.ConsentValueOne) 
            && !string.IsNullOrEmpty(response.ConsentValueTwo))
        {
          var dict = new Dictionary<string, string>{
            {"{{TERMS_AND_CONDITIONS}}", response.ConsentValueOne },
            {"{{PRIVACY_POLICY}}", response.ConsentValueTwo }
          };

          ConsentStatement = response.ConsentString;
          foreach (string key in dict.Keys)
          {
            // Replaces each placeholder with its value. For example "Accept
            // {{TERMS_AND_CONDITIONS}} and {{PRIVACY_POLICY}}" with "Terms" and "Privacy" becomes
            // "Accept Terms and Privacy". Every occurrence of a placeholder is replaced.
            ConsentStatement = ConsentStatement.Replace(key, dict[key]);
          }

          ConsentStringOne = response.ConsentValueOne;
          ConsentStringTwo = response.ConsentValueTwo;
        }

        IsVisitPreventedWithoutVideo = response.IsVisitPreventedWithoutVideo;
        IsSelectProviderQuestionEnabled = response.IsSelectProviderQuestionEnabled;
        IsLastDoctorVisitQuestionEnabled = response.IsLastDoctorVisitQuestionEnabled;
        DisplayMessageForScheduledVisitConnectPeriod = response.DisplayMessageForScheduledVisitConnectPeriod;
        DisplayMessageForScheduledVisitWarningPeriod = response.DisplayMessageForScheduledVisitWarningPeriod;
        PharmacySelectionRequired = response.PharmacySelectionRequired;
        AllStatesRequireVideo = response.AllStatesRequireVideo;
        // Copied from the User singleton, not from the response.
        UserPatient = User.Instance.UserPatient;
        LimitVisitsToRequestingPerson = response.LimitVisitsToRequestingPerson;

        VisitRequestsRestricted = response.VisitRequestsRestricted;
        VisitRequestRestrictionTitle = response.VisitRequestRestrictionTitle;
        VisitRequestRestrictionMessage = response.VisitRequestRestrictionMessage;
        DisplayOtherReasonDetails = response.DisplayOtherReasonDetails;
        OtherReasonDetails = response.OtherReasonDetails;
      }
      return response;
    }

    /// <summary>
    /// Starts a visit on the server. On success it stores the created PatientVisit, VideoProvider
    /// and Doctor, which IsVisitCreated, IsScheduledVisit and the logging methods read afterwards.
    /// </summary>
    public async Task<ServiceResponse> Start(string patientIdEncrypted, string doctorIdEncrypted, int stateId, string visitReason,
                                            int weight, int height, DateTime? lastDrVisit, string phoneNumber, bool videoCapable, bool micCapable,
                                            bool speakerCapable, string notifToken, string videoPlatformVersion, 
                                            string communicationMethod, string audioMethod)
    {
      User user = User.Instance;

      // The number goes through CommonFieldValidator.ParsePhoneNumber before it is sent, so
      // callers may pass the raw text the user typed.
      string phoneNoFormatted = CommonFieldValidator.ParsePhoneNumber(phoneNumber);

      PatientVisitService patientVisitService = new PatientVisitService(user.UserName, user.Password);

      var response = await (patientVisitService.Start(patientIdEncrypted, doctorIdEncrypted, stateId, visitReason,
                                                      phoneNoFormatted, videoCapable, micCapable, speakerCapable, 
                                                      notifToken, Device.Platform, weight, height, lastDrVisit, 
                                                      videoPlatformVersion, communicationMethod, audioMethod));

      if (response.Successful)
      {
        PatientVisit = response.PatientVisit;
        VideoProvider = response.VideoProvider;
        Doctor = response.Doctor;
        // A missing copay leaves CurrentVisitFee null, which UserRequiresBillingAuthorization
        // treats as needing authorization.
        CurrentVisitFee = PatientVisit.PatientCopay.HasValue ? (decimal?)PatientVisit.PatientCopay.Value : null;
      }
      return response;
    }

    /// <summary>
    /// Static pass-through that reports the device's microphone, speaker and camera capabilities
    /// and the video version for an existing visit.
    /// </summary>
    public static async Task<ServiceResponse> UpdateHardwareCapabilities(string patientVisitIdEncrypted, string videoPlatformVersion, bool micCapable, bool speakerCapable, bool videoCapable)
    {
      User user = User.Instance;
      PatientVisitService patientVisitService = new PatientVisitService(user.UserName, user.Password);
      return await patientVisitService.UpdateHardwareCapabilities(patientVisitIdEncrypted, videoPlatformVersion, micCapable, speakerCapable, videoCapable);
    }

    public static async Task<ServiceResponse> UpdatePatient(string patientVisitIdEncrypted, string patientIdEncrypted, int height, int weight)
    {
      User user = User.Instance;
      PatientVisitService patientVisitService = new PatientVisitService(user.UserName, user.Password);
      return await patientVisitService.UpdatePatient(patientVisitIdEncrypted, patientIdEncrypted, height, weight);
    }

    public static async Task<ServiceResponse> UpdateReason(string patientVisitIdEncrypted, string reason)
    {
      User user = User.Instance;
      PatientVisitService patientVisitService = new PatientVisitService(user.UserName, user.Password);
      return await patientVisitService.UpdateReason(patientVisitIdEncrypted, reason);
    }

    public static async Task<ServiceResponse> UpdateState(string patientVisitIdEncrypted, int stateId)
    {
      User user = User.Instance;
      PatientVisitService patientVisitService = new PatientVisitService(user.UserName, user.Password);
      return await patientVisitService.UpdateState(patientVisitIdEncrypted, stateId);
    }

    public static async Task<ServiceResponse> UpdateCommunicationMethod(string patientVisitIdEncrypted, string communicationMethod)
    {
      User user = User.Instance;
      PatientVisitService patientVisitService = new PatientVisitService(user.UserName, user.Password);
      return await patientVisitService.UpdateCommunicationMethod(patientVisitIdEncrypted, communicationMethod);
    }

    public static async Task<ServiceResponse> UpdateProvider(string patientVisitIdEncrypted, string providerIdEncrypted)
    {
      User user = User.Instance;
      PatientVisitService patientVisitService = new PatientVisitService(user.UserName, user.Password);
      return await patientVisitService.UpdateProvider(patientVisitIdEncrypted, providerIdEncrypted);
    }

    public static async Task<ServiceResponse> UpdateLastDoctorVisitDate(string patientVisitIdEncrypted, DateTime date)
    {
      User user = User.Instance;
      PatientVisitService patientVisitService = new PatientVisitService(user.UserName, user.Password);
      return await patientVisitService.UpdateLastDoctorVisitDate(patientVisitIdEncrypted, date);
    }
    /// <summary>
    /// Instance method, but it does not change CurrentPharmacy or any other state. The nullable
    /// pharmacy id is forwarded unchanged.
    /// </summary>
    public async Task<ServiceResponse> UpdatePharmacy(string patientVisitIdEncrypted, long? pharmacyId)
    {
      User user = User.Instance;
      PatientVisitService patientVisitService = new PatientVisitService(user.UserName, user.Password);
      return await patientVisitService.UpdatePharmacy(patientVisitIdEncrypted, pharmacyId);
    }
    /// <summary>
    /// Replaces Doctor only with a doctor that has a last name, so a response with a missing or
    /// partial doctor keeps the one already loaded from Start or MakeVisit.
    /// </summary>
    void UpdateDoctorInfo(Doctor doc)
    {
      if (doc != null && !string.IsNullOrEmpty(doc.LastName))
      {
        Doctor = doc;
      }
    }
    /// <summary>
    /// On success it updates the doctor, video provider and exam-room messages, then makes a second
    /// call for participants. A failed participant call leaves Participants unchanged but does not
    /// change the returned waiting-room response.
    /// </summary>
    public async Task<ServiceResponse> EnterWaitingRoom(string patientVisitIdEncrypted, string notifToken, string videoPlatformVersion, bool videoCapable, bool micCapable,
                                                        bool speakerCapable = true, string stationId = null)
    {
      User user = User.Instance;
      PatientVisitService patientVisitService = new PatientVisitService(user.UserName, user.Password);
      var response = await patientVisitService.EnterWaitingRoom(patientVisitIdEncrypted, Device.Platform, notifToken, videoPlatformVersion, videoCapable, micCapable, speakerCapable, stationId);

      if (response.Successful)
      {
        UpdateDoctorInfo(response.Doctor);
        VideoProvider = response.VideoProvider;
        PatientExamClientProviderOnDemandVisitMessage = response.PatientExamClientProviderOnDemandVisitMessage;
        PatientExamDorvoraProviderOnDemandVisitMessage = response.PatientExamDorvoraProviderOnDemandVisitMessage;
        // get participants
        VisitParticipantsGetResponse participantsResponse = await GetVisitParticipants(patientVisitIdEncrypted);
        if (participantsResponse.Successful)
        {
          // GetVisitParticipants has already stored a copy sorted by participant type. This line
          // replaces it with the list in the order the response gives.
          Participants = participantsResponse.AllParticipants;
        }
      }

      return response;
    }

    /// <summary>
    /// Passes null credentials instead of User.Instance's, and no visit state is changed. The
    /// service arguments are in the order participant id, then visit id.
    /// </summary>
    public async Task<ServiceResponse> ParticipantEnterExamRoom(string visitIdEncrypted, string participantIdEncrypted, string notifToken)
    {
      var service = new PatientVisitService((string)null, (string)null);
      return await service.ParticipantEnterExamRoom(participantIdEncrypted, visitIdEncrypted, Device.Platform, notifToken);
    }

    /// <summary>
    /// When the call fails, both ads are cleared so stale ads are not shown.
    /// </summary>
    public async Task<GetAdvertisementsResponse> GetWaitingRoomAdvertisements(string patientVisitIdEncrypted)
    {
      User user = User.Instance;
      PatientVisitService patientVisitService = new PatientVisitService(user.UserName, user.Password);
      var response = await patientVisitService.GetWaitingRoomAdvertisements(patientVisitIdEncrypted);

      if (response.Successful)
      {
        // Only the first banner is kept. When the list is empty or missing, AdImage keeps its
        // previous value, while AdVideo below is always replaced, with null if the response has no
        // video.
        if (response.BannerAdvertisements != null && response.BannerAdvertisements.Count > 0)
        {
          AdImage = response.BannerAdvertisements[0];
        }
        AdVideo = response.Video;
      }
      else
      {
        AdImage = null;
        AdVideo = null;
      }

      return response;
    }

    /// <summary>
    /// On success it stores the participants sorted ascending by VisitParticipantTypeId. OrderBy is
    /// stable, so participants of the same type keep the order the server sent.
    /// </summary>
    public async Task<VisitParticipantsGetResponse> GetVisitParticipants(string patientVisitIdEncrypted)
    {
      User user = User.Instance;
      PatientVisitService service = new PatientVisitService(user.UserName, user.Password);
      var response = await service.GetVisitParticipants(patientVisitIdEncrypted);

      if (response.Successful)
      {
        Participants = response.AllParticipants.OrderBy(p => p.VisitParticipantTypeId).ToList();
      }

      return response;
    }

    /// <summary>
    /// sendInviteNow defaults to true. The invite response goes back to the caller, and
    /// Participants is not refreshed here.
    /// </summary>
    public static async Task<VisitParticipantInviteResponse> InviteVisitParticipant(string patientVisitIdEncrypted, string participantName, string participantEmail, bool sendInviteNow = true)
    {
      User user = User.Instance;
      var service = new PatientVisitService(user.UserName, user.Password);
      VisitParticipantInviteResponse response = await service.InviteVisitParticipant(patientVisitIdEncrypted, participantName, participantEmail, sendInviteNow);

      return response;
    }

    public static async Task<ServiceResponse> DeleteVisitParticipant(string participantIdEncrypted)
    {
      User user = User.Instance;
      PatientVisitService service = new PatientVisitService(user.UserName, user.Password);
      ServiceResponse response = await service.DeleteVisitParticipant(participantIdEncrypted);

      return response;
    }

    /// <summary>
    /// Both flags are forwarded to the service as is. resendOnlyOnUpdate defaults to false and
    /// sendInviteNow to true.
    /// </summary>
    public static async Task<VisitParticipantInviteResponse> UpdateVisitParticipant(string patientVisitIdEncrypted, string participantIdEncrypted, string participantName, string participantEmail, bool resendOnlyOnUpdate = false, bool sendInviteNow = true)
    {
      User user = User.Instance;
      var service = new PatientVisitService(user.UserName, user.Password);
      VisitParticipantInviteResponse response = await service.UpdateVisitParticipant(patientVisitIdEncrypted, participantIdEncrypted, participantName, participantEmail, resendOnlyOnUpdate, sendInviteNow);

      return response;
    }

    /// <summary>
    /// Uses null credentials. On success it stores the token, the invited participant, all
    /// participants and the video provider on this object. A failed check leaves all four
    /// unchanged.
    /// </summary>
    public async Task<ValidateParticipantTokenResponse> ValidateVisitParticipantToken(string token)
    {
      var service = new PatientVisitService((string)null, (string)null);
      ValidateParticipantTokenResponse response = await service.ValidateVisitParticipantToken(token);

      if (response.Successful)
      {
        ParticipantToken = token;
        InvitedParticipant = response.Participant;
        Participants = response.AllParticipants;
        VideoProvider = response.VideoProvider;
      }

      return response;
    }

    /// <summary>
    /// Uses null credentials like the participant token check. The response goes back unchanged,
    /// and nothing is stored on this object.
    /// </summary>
    public async Task<ValidateScheduledVisitTokenResponse> ValidateScheduledVisitToken(string visitId, string token)
    {
      var service = new PatientVisitService((string)null, (string)null);
      ValidateScheduledVisitTokenResponse response = await service.ValidateScheduledVisitToken(visitId, token);

      return response;
    }

    public static async Task<UpdateVisitRequestResponse> GetVisitRequest(string visitId)
    {
      User user = User.Instance;
      var patientVisitService = new PatientVisitService(user.UserName, user.Password);
      return await patientVisitService.GetVisitRequest(visitId);
    }

    public static async Task<VisitRequestResponse> GetServiceLines(string visitId)
    {
      User user = User.Instance;
      var patientVisitService = new PatientVisitService(user.UserName, user.Password);
      return await patientVisitService.GetServiceLines(visitId);
    }

    public static async Task<ConnectToScheduledVisitResponse> ConnectToScheduledVisit(string patientVisitIdEncrypted)
    {
      User user = User.Instance;
      var patientVisitService = new PatientVisitService(user.UserName, user.Password);
      return await patientVisitService.ConnectToScheduledVisit(patientVisitIdEncrypted);
    }

    public static async Task<VerifyScheduledVisitConnectionStatusResponse> VerifyScheduledVisitConnectionStatus(string patientVisitIdEncrypted)
    {
      User user = User.Instance;
      var patientVisitService = new PatientVisitService(user.UserName, user.Password);
      return await patientVisitService.VerifyScheduledVisitConnectionStatus(patientVisitIdEncrypted);
    }

    /// <summary>
    /// On success it bundles the discharge text, release note, pharmacy, reference materials and
    /// tracking from the response into a new PatientDischarge, replacing any earlier one.
    /// </summary>
    public async Task<ServiceResponse> GetDischarge(string patientVisitIdEncrypted)
    {
      User user = User.Instance;
      PatientVisitService patientVisitService = new PatientVisitService(user.UserName, user.Password);

      var response = await patientVisitService.GetDischarge(patientVisitIdEncrypted);

      if (response.Successful)
      {
        PatientDischarge = new PatientDischarge
        {
          Discharge = response.Discharge,
          DischargeReleaseNote = response.DischargeReleaseNote,
          Pharmacy = response.Pharmacy,
          ReferenceMaterials = response.ReferenceMaterials,
          VisitTracking = response.VisitTracking
        };
      }

      return response;
    }

    /// <summary>
    /// On success it replaces Receipt. On failure the previous receipt stays in place.
    /// </summary>
    public async Task<ServiceResponse> GetReceipt(string patientVisitIdEncrypted)
    {
      User user = User.Instance;
      PatientVisitService patientVisitService = new PatientVisitService(user.UserName, user.Password);

      var response = await patientVisitService.GetReceipt(patientVisitIdEncrypted);

      if (response.Successful)
      {
        Receipt = response.Receipt;
      }

      return response;
    }

    /// <summary>
    /// Fetches every visit for the user. It stores them newest first and also refreshes the user's
    /// active-visit list, which PatientsWithoutActiveVisits reads.
    /// </summary>
    public async Task<ServiceResponse> GetVisits()
    {
      User user = User.Instance;
      PatientVisitService patientVisitService = new PatientVisitService(user.UserName, user.Password);

      var response = await patientVisitService.GetVisits();

      if (response.Successful)
      {
        PatientVisits = response.PatientVisits.OrderByDescending((v) => v.VisitDate).ToList();

        // A visit counts as active when the patient can reconnect to it or it is still in the
        // future. The filter runs on the response list, not on the sorted copy.
        User.Instance.UpdateActiveVisits(response.PatientVisits.FindAll((v) => (v.CanReconnectPatient || v.IsFutureVisit)));
      }

      return response;
    }

    /// <summary>
    /// Static version that refreshes only User.Instance's active visits with the same filter as
    /// GetVisits, leaving PatientVisits unchanged.
    /// </summary>
    public static async Task<ServiceResponse> GetActiveVisits()
    {
      User user = User.Instance;
      PatientVisitService patientVisitService = new PatientVisitService(user.UserName, user.Password);

      var response = await patientVisitService.GetActiveVisits();

      if (response.Successful)
      {
        User.Instance.UpdateActiveVisits(response.PatientVisits.FindAll((v) => (v.CanReconnectPatient || v.IsFutureVisit)));
      }

      return response;
    }

    /// <summary>
    /// The image list response is returned as is, and no image property on this object is updated.
    /// </summary>
    public async Task<PatientVisitImageListResponse> GetPatientVisitImageList(string patientVisitIdEncrypted)
    {
      User user = User.Instance;
      var service = new PatientVisitService(user.UserName, user.Password);

      var response = await service.ImageList(patientVisitIdEncrypted);

      return response;
    }

    /// <summary>
    /// Removes one image by file name and returns the updated list response without storing it.
    /// </summary>
    public async Task<PatientVisitImageListResponse> RemovePatientVisitImage(string patientVisitIdEncrypted, string patientIdEncrypted, string filename)
    {
      User user = User.Instance;
      var service = new PatientVisitService(user.UserName, user.Password);

      var response = await service.RemoveImage(patientVisitIdEncrypted, patientIdEncrypted, filename);

      return response;
    }

    /// <summary>
    /// The file is named from the current UTC time. The name is not checked against images already
    /// on the visit.
    /// </summary>
    public async Task<PatientVisitImageListResponse> UploadPatientVisitImage(string patientVisitIdEncrypted, byte[] image)
    {
      User user = User.Instance;
      var service = new PatientVisitService(user.UserName, user.Password);

      // The pattern puts the day before the month: year-day-month-hour-minute-second, so a time of
      // 14:05:09 on day 3 of month 7 of year Y gives "Y-03-07-14-05-09.png".
      string now = DateTime.UtcNow.ToString("yyyy-dd-MM-HH-mm-ss");
      string filename = $"{now}.png";

      var response = await service.AddImage(patientVisitIdEncrypted, filename, image);

      return response;
    }

    /// <summary>
    /// Parses the number the same way as Start before sending it.
    /// </summary>
    public async Task<ServiceResponse> UpdatePhoneNumber(string patientVisitIdEncrypted, string phoneNumber)
    {
      User user = User.Instance;
      var service = new PatientVisitService(user.UserName, user.Password);
      var phoneNoFormat = CommonFieldValidator.ParsePhoneNumber(phoneNumber);

      var response = await service.UpdatePhoneNumber(patientVisitIdEncrypted, phoneNoFormat);

      // Writes the parsed number, not the raw input, to the local PatientVisit so later reads
      // match the server. When no PatientVisit is loaded, only the server is updated.
      if (response.Successful && PatientVisit != null)
      {
        PatientVisit.VisitPhoneNumber = phoneNoFormat;
      }

      return response;
    }

    /// <summary>
    /// Goes through BillingService. The enterWaitingRoom flag and device platform are forwarded,
    /// and on success the authorization, doctor, video provider and participants are all refreshed.
    /// </summary>
    public async Task<ServiceResponse> AuthorizeVisitPayment(long userPaymentOptionId, string visitIdEncrypted, float copayAmount,
                                                             string notifToken, string videoPlatformVersion, bool enterWaitingRoom)
    {
      User user = User.Instance;
      var service = new BillingService(user.UserName, user.Password);

      var response = await service.AuthorizeVisitPayment(userPaymentOptionId, visitIdEncrypted, copayAmount, enterWaitingRoom, Device.Platform, notifToken, videoPlatformVersion);

      if (response.Successful)
      {
        PaymentAuthorization = response.PaymentAuthorization;

        // perhaps in the case of waiting room the doctor info is already loaded
        UpdateDoctorInfo(response.Doctor);
        VideoProvider = response.VideoProvider;

        // The participant refresh result is discarded. A failure there leaves Participants
        // unchanged without affecting the returned authorization response.
        await GetVisitParticipants(visitIdEncrypted);
      }

      return response;
    }

    /// <summary>
    /// Request a medical release form to be sent to specified email.
    /// </summary>
    /// <param name="patientVisitIdEncrypted">Patient Visit to request from</param>
    /// <param name="email">recipient email address</param>
    /// <returns>Response from server</returns>
    public async Task<ServiceResponse> RequestMedicalReleaseForm(string patientVisitIdEncrypted, string email)
    {
      User user = User.Instance;
      var service = new PatientVisitService(user.UserName, user.Password);

      var response = await service.RequestMedicalReleaseForm(patientVisitIdEncrypted, email);

      return response;
    }

    /// <summary>
    /// The lifted comparison CurrentVisitFee &lt;= 0 is false when the fee is null, so a null fee
    /// requires authorization. A fee of 25 gives true, and 0 or a negative fee gives false.
    /// </summary>
    public bool UserRequiresBillingAuthorization
    {
      get
      {
        return !(CurrentVisitFee <= 0);
      }
    }

    /// <summary>
    /// async void, so callers cannot await it and get no result. Every exception, including a
    /// NullReferenceException when PatientVisit is null, is caught and logged here rather than
    /// escaping to the caller.
    /// </summary>
    public async void LogVideoSessionInit(string message, string loggingToken)
    {
      try
      {
        User user = User.Instance;
        var service = new EventService(user.UserName, user.Password);

        var response = await service.LogVideoSessionInit(PatientVisit.PatientVisitIdEncrypted, message, loggingToken);
        // This info line is written after the call returns, whether or not the server reports
        // success. Failures are logged separately below.
        Logger.Instance.Info("Logged video session init event to server for patientVisitIdEncrypted {0}", PatientVisit.PatientVisitIdEncrypted);

        // On failure each response message code is logged on its own error line.
        if (!response.Successful)
        {
          Logger.Instance.Error("Log service event failed");
          foreach (ResponseMessage respMsg in response.Messages)
          {
            Logger.Instance.Error(respMsg.Code);
          }
        }
      }
      catch (Exception ex)
      {
        Logger.Instance.Error(ex, "Exception logging video service event to server.");
      }
    }
    /// <summary>
    /// Same fire-and-forget pattern as LogVideoSessionInit, adding the video session id. It needs
    /// PatientVisit to be set, or the call fails inside the try block and is only logged.
    /// </summary>
    public async void LogVideoSessionStart(string sessionId, string message, string loggingToken)
    {
      try
      {
        User user = User.Instance;
        var service = new EventService(user.UserName, user.Password);

        var response = await service.LogVideoSessionStart(PatientVisit.PatientVisitIdEncrypted, sessionId, 0, message, loggingToken);
        Logger.Instance.Info("Logged video session start event to server for patientVisitIdEncrypted {0}", PatientVisit.PatientVisitIdEncrypted);

        if (!response.Successful)
        {
          Logger.Instance.Error("Log service event failed");
          foreach (ResponseMessage respMsg in response.Messages)
          {
            Logger.Instance.Error(respMsg.Code);
          }
        }
      }
      catch (Exception ex)
      {
        Logger.Instance.Error(ex, "Exception logging video service event to server.");
      }
    }
    /// <summary>
    /// Mirrors LogVideoSessionStart for the end of the session, with the same dependence on
    /// PatientVisit.
    /// </summary>
    public async void LogVideoSessionStop(string sessionId, string message, string loggingToken)
    {
      try
      {
        User user = User.Instance;
        var service = new EventService(user.UserName, user.Password);

        var response = await service.LogVideoSessionStop(PatientVisit.PatientVisitIdEncrypted, sessionId, 0, message, loggingToken);
        Logger.Instance.Info("Logged video session end event to server for patientVisitIdEncrypted {0}", PatientVisit.PatientVisitIdEncrypted);

        if (!response.Successful)
        {
          Logger.Instance.Error("Log service event failed");
          foreach (ResponseMessage respMsg in response.Messages)
          {
            Logger.Instance.Error(respMsg.Code);
          }
        }
      }
      catch (Exception ex)
      {
        Logger.Instance.Error(ex, "Exception logging video service event to server.");
      }
    }

    /// <summary>
    /// Unlike the other logging methods, this one runs without a loaded PatientVisit and sends a
    /// null visit id in that case, so trace messages can be logged before a visit exists.
    /// </summary>
    public async void LogVideoSessionMessage(string message, string loggingToken)
    {
      try
      {
        User user = User.Instance;
        var service = new EventService(user.UserName, user.Password);

        string patientVisitIdEncrypted = null;
        if (PatientVisit != null)
        {
          patientVisitIdEncrypted = PatientVisit.PatientVisitIdEncrypted;
        }

        var response = await service.LogVideoSessionTraceMessage(patientVisitIdEncrypted, message, loggingToken);
        Logger.Instance.Info("Logged video session trace message to server for patientVisitIdEncrypted {0}", patientVisitIdEncrypted);

        if (!response.Successful)
        {
          Logger.Instance.Error("Log service event failed");
          foreach (ResponseMessage respMsg in response.Messages)
          {
            Logger.Instance.Error(respMsg.Code);
          }
        }
      }
      catch (Exception ex)
      {
        Logger.Instance.Error(ex, "Exception logging video service event to server.");
      }
    }

    #endregion

    #region Persistence methods

    /// <summary>
    /// Logs and handles errors raised during serialization.
    /// </summary>
    [OnError]
    internal void OnError(System.Runtime.Serialization.StreamingContext context, Newtonsoft.Json.Serialization.ErrorContext errorContext)
    {
      // Json.NET calls this through the OnError attribute when serializing or deserializing a
      // member of this object fails. The error is logged, and setting Handled lets Json.NET skip
      // that member and continue instead of throwing.
      Logger.Instance.Error(errorContext.Error, "Serialization error!");
      errorContext.Handled = true;
    }

    #endregion

    #region Validation methods

    #region Phone number validation

    /// <summary>
    /// Validates Phone Number.
    /// </summary>
    /// <param name="phoneNumber">the phone number to validate.</param>
    /// <returns>the validation container</returns>
    public static ValidationContainer ValidatePhoneNumber(string phoneNumber, bool quickConnect = false)
    {
      // Forwards to the shared validator with a fixed true argument and the caller's quickConnect
      // flag.
      return CommonFieldValidator.ValidatePhoneNumber(phoneNumber, true, quickConnect);
    }
    #endregion

    #region Email address validation

    /// <summary>
    /// Validates Email Address.
    /// </summary>
    /// <param name="email">the email to validate.</param>
    /// <returns>the validation container</returns>
    public static ValidationContainer ValidateEmailAddress(string email, bool quickConnect = false)
    {
      return CommonFieldValidator.ValidateEmailAddress(email, true, quickConnect);
    }
    #endregion

    #region Visit Reason validation

    /// <summary>
    /// Validates Visit Reason.
    /// </summary>
    /// <param name="reason">the reason to validate.</param>
    /// <returns>the validation container</returns>
    public static ValidationContainer ValidateVisitReason(string reason)
    {
      // Only checks that a reason is present. The message keys returned here and below are
      // resource names, not display text.
      return CommonFieldValidator.StringRequired(reason, "validation_visit_reason_empty");
    }

    /// <summary>
    /// Validates Other Visit Reason.
    /// </summary>
    /// <param name="reason">the reason to validate.</param>
    /// <param name="validateMinLenght">Validate reason specify minimum characters.</param>
    /// <returns>the validation container</returns>
    public static ValidationContainer ValidateOtherVisitReason(string reason, bool validateMinLenght = false)
    {
      // The required and maximum-length checks both run even when the reason is empty, so an empty
      // reason can carry more than one message.
      var container = CommonFieldValidator.StringRequired(reason, "validation_other_visit_reason_empty");

      container.Merge(CommonFieldValidator.StringMaxLength(reason, 250, "validation_other_visit_reason_max_length"));

      if (validateMinLenght)
      {
        // The three-character minimum applies only when the caller asks for it, so "ab" passes
        // unless validateMinLenght is true.
        container.Merge(CommonFieldValidator.StringMinLength(reason, 3, "validation_other_visit_reason_min_length"));
      }

      return container;
    }
    #endregion

    #region Estimated vital sign input

    /// <summary>
    /// Validates patient weight input.
    /// </summary>
    public static ValidationContainer ValidateWeight(string weight)
    {
      // Starts from an empty container so the range check can be made conditional on the required
      // check.
      ValidationContainer container = new ValidationContainer();

      container.Merge(CommonFieldValidator.StringRequired(weight, "validation_patient_weight_required"));

      if (!container.HasErrors())
      {
        // The range check runs only for a non-empty value and accepts whole numbers from 1 to 999.
        container.Merge(CommonFieldValidator.StringIsInteger(weight, MIN_HEIGHT_AND_WEIGHT, MAX_WEIGHT, "validation_patient_weight"));
      }

      return container;
    }

    /// <summary>
    /// Only the total inches value is checked, against 1 to 131, which is 10 feet 11 inches. For
    /// example "70" passes and "0" or "132" fails.
    /// </summary>
    public static ValidationContainer ValidateHeight(string totalHeightInInches, string heightInFeet, string heightInInches)
    {
      ValidationContainer container = new ValidationContainer();

      container.Merge(CommonFieldValidator.StringIsInteger(totalHeightInInches, MIN_HEIGHT_AND_WEIGHT, MAX_TOTAL_HEIGHT_IN_INCHES, "validation_patient_height_required"));

      return container;
    }

    /// <summary>
    /// Validates patient height input.
    /// </summary>
    public static ValidationContainer ValidateHeightFeet(string heightInFeet)
    {
      // A blank value gets the required message. Otherwise the feet must be a whole number from 0
      // to 10.
      ValidationContainer container = new ValidationContainer();

      if (string.IsNullOrWhiteSpace(heightInFeet))
      {
        container.Add(ValidationMessageType.ERROR, "validation_patient_height_required");
      }
      else
      {
        container.Merge(CommonFieldValidator.StringIsInteger(heightInFeet, 0, MAX_HEIGHT_IN_FEET, "validation_patient_height_in_feet"));
      }

      return container;
    }

    /// <summary>
    /// Blank inches are accepted with no message, so "6 feet" alone is valid. A value that is
    /// present must be from 0 to 11.
    /// </summary>
    public static ValidationContainer ValidateHeightInches(string heightInInches)
    {
      ValidationContainer container = new ValidationContainer();

      if (!string.IsNullOrWhiteSpace(heightInInches))
      {
        container.Merge(CommonFieldValidator.StringIsInteger(heightInInches, 0, MAX_HEIGHT_IN_INCHES, "validation_patient_height_in_inches"));
      }

      return container;
    }

    #endregion


    #region Last doctor visit validation

    /// <summary>
    /// Validates Last Doctor Visit.
    /// </summary>
    /// <param name="date">the last doctor visit date to validate.</param>
    /// <returns>the validation container</returns>
    public static ValidationContainer ValidateLastDoctorVisit(string date)
    {
      // Checks run in order: present, a parseable date, and then not in the future. Each step runs
      // only if the previous one added no error.
      var container = CommonFieldValidator.StringRequired(date, "validation_last_doctor_visit_date_empty");

      if (!container.HasErrors())
      {
        container.Merge(CommonFieldValidator.StringIsDate(date, "validation_date_invalid"));

        if (!container.HasErrors())
        {
          // Parsing is safe here only because StringIsDate already passed. The comparison uses the
          // date part only, so today's date is accepted.
          DateTime selectedDate = DateTime.Parse(date);
          if (selectedDate.Date > DateTime.Now.Date)
          {
            container.Add(ValidationMessageType.ERROR, "validation_last_doctor_visit_date_invalid");
          }
        }
      }

      return container;
    }
    #endregion

    #region Visit Participant/Invite validation

    /// <summary>
    /// Validates Participant Name
    /// </summary>
    /// <param name="name">the name to validate.</param>
    /// <returns>the validation container</returns>
    public static ValidationContainer ValidateParticipantName(string name)
    {
      // Only checks presence. The email format is not checked here, unlike ValidateEmailAddress.
      return CommonFieldValidator.StringRequired(name, "validation_participant_name_empty");
    }

    /// <summary>
    /// Validates Participant Email
    /// </summary>
    /// <param name="email">the email to validate.</param>
    /// <returns>the validation container</returns>
    public static ValidationContainer ValidateParticipantEmail(string email)
    {
      return CommonFieldValidator.StringRequired(email, "validation_participant_email_empty");
    }

    #endregion

    #region Credit Card, Payment & Billing validation

    /// <summary>
    /// Validates First Name.
    /// </summary>
    /// <param name="name">the name to validate.</param>
    /// <returns>the validation container</returns>
    public static ValidationContainer ValidateFirstName(string name)
    {
      return CommonFieldValidator.StringRequired(name, "validation_payment_first_name_empty");
    }

    /// <summary>
    /// Validates Last Name.
    /// </summary>
    /// <param name="name">the name to validate.</param>
    /// <returns>the validation container</returns>
    public static ValidationContainer ValidateLastName(string name)
    {
      return CommonFieldValidator.StringRequired(name, "validation_payment_last_name_empty");
    }

    /// <summary>
    /// Validates Name.
    /// </summary>
    /// <param name="name">the name to validate.</param>
    /// <returns>the validation container</returns>
    public static ValidationContainer ValidateBillingName(string name)
    {
      return CommonFieldValidator.StringRequired(name, "validation_payment_name_empty");
    }

    /// <summary>
    /// Validates Street.
    /// </summary>
    /// <param name="name">the name to validate.</param>
    /// <returns>the validation container</returns>
    public static ValidationContainer ValidateSteet(string name)
    {
      return CommonFieldValidator.StringRequired(name, "validation_payment_street_empty");
    }

    /// <summary>
    /// Validates City.
    /// </summary>
    /// <param name="city">the city to validate.</param>
    /// <returns>the validation container</returns>
    public static ValidationContainer ValidateCity(string city)
    {
      return CommonFieldValidator.StringRequired(city, "validation_payment_city_empty");
    }

    /// <summary>
    /// Presence check only, using the participant-type message key.
    /// </summary>
    public static ValidationContainer ValidateParticipantType(string participant)
    {
      return CommonFieldValidator.StringRequired(participant, "validation_participant_type_required");
    }

    /// <summary>
    /// Validates State.
    /// </summary>
    /// <param name="name">the name to validate.</param>
    /// <returns>the validation container</returns>
    public static ValidationContainer ValidateState(string name)
    {
      // After the presence check the value must be exactly two characters. Letters and case are
      // not checked here.
      var container = CommonFieldValidator.StringRequired(name, "validation_state_empty");

      if (!container.HasErrors())
      {
        container.Merge(CommonFieldValidator.StringLengthEquals(name, 2, "validation_state_length"));
      }

      return container;
    }

    /// <summary>
    /// Validates Postal Code.
    /// </summary>
    /// <param name="name">the name to validate.</param>
    /// <returns>the validation container</returns>
    public static ValidationContainer ValidatePostalCode(string name)
    {
      // Forwards to the shared postal code validator with a fixed true argument.
      return CommonFieldValidator.ValidatePostalCode(name, true);
    }

    /// <summary>
    /// Validates Credit Card Number.
    /// </summary>
    /// <param name="number">the number to validate.</param>
    /// <returns>the validation container</returns>
    public static ValidationContainer ValidateCardNumber(string number)
    {
      // Digits are not checked here. The length must be 13 to 16 characters, and both bounds are
      // tested so one value can fail only one of them.
      var container = CommonFieldValidator.StringRequired(number, "validation_credit_card_empty");

      if (!container.HasErrors())
      {
        container.Merge(CommonFieldValidator.StringMinLength(number, 13, "validation_credit_card_min_length"));
        container.Merge(CommonFieldValidator.StringMaxLength(number, 16, "validation_credit_card_max_length"));
      }

      return container;
    }

    /// <summary>
    /// Validates CVV Number.
    /// </summary>
    /// <param name="number">the number to validate.</param>
    /// <returns>the validation container</returns>
    public static ValidationContainer ValidateCVV(string number)
    {
      // Length only, 3 or 4 characters, checked after the value is known to be present.
      var container = CommonFieldValidator.StringRequired(number, "validation_cvv_empty");

      if (!container.HasErrors())
      {
        container.Merge(CommonFieldValidator.StringMinLength(number, 3, "validation_cvv_min_length"));
        container.Merge(CommonFieldValidator.StringMaxLength(number, 4, "validation_cvv_max_length"));
      }

      return container;
    }

    /// <summary>
    /// Validates Credit Card Expiration Month.
    /// </summary>
    /// <param name="month">the month to validate.</param>
    /// <returns>the validation container</returns>
    public static ValidationContainer ValidateMonth(string month)
    {
      // The month must be present, then an integer, then from 1 to 12. "13" and "0" fail the range
      // check, and text that does not parse gets only the integer error.
      ValidationContainer container = CommonFieldValidator.StringRequired(month, "validation_expiration_month_required");

      if (!container.HasErrors())
      {
        container.Merge(CommonFieldValidator.StringIsInteger(month, "validation_expiration_month_invalid"));
        Int32 monthInt;
        if (Int32.TryParse(month, out monthInt))
        {
          if (monthInt < 1 || monthInt > 12)
          {
            container.Add(ValidationMessageType.ERROR, "validation_expiration_month_invalid");
          }
        }
      }

      return container;
    }

    /// <summary>
    /// Validates Credit Card Expiration Year.
    /// </summary>
    /// <param name="year">the year to validate.</param>
    /// <returns>the validation container</returns>
    public static ValidationContainer ValidateYear(string year)
    {
      // A year must be present, an integer, and not earlier than the current year after two-digit
      // expansion.
      ValidationContainer container = CommonFieldValidator.StringRequired(year, "validation_expiration_year_required");

      if (!container.HasErrors())
      {
        container.Merge(CommonFieldValidator.StringIsInteger(year, "validation_expiration_year_invalid"));

        Int32 yearInt;
        if (Int32.TryParse(year, out yearInt))
        {
          // Values below 100 are read as years in the 2000s, so "7" becomes 2007 and is compared
          // to the current year as such.
          if (yearInt < 100)
          {
            yearInt += 2000;
          }
          if (yearInt < DateTime.Now.Year)
          {
            container.Add(ValidationMessageType.ERROR, "validation_expiration_year_invalid");
          }
        }
      }

      return container;
    }

    /// <summary>
    /// Validates Credit Card Expiration Date.
    /// </summary>
    /// <param name="month">the month to validate.</param>
    /// <param name="year">the year to validate.</param>
    /// <returns>the validation container</returns>
    public static ValidationContainer ValidateExpireDate(string month, string year)
    {
      // Validates the month first and the year only if the month is valid, so a bad month hides
      // any year error.
      ValidationContainer container = new ValidationContainer();

      container.Merge(ValidateMonth(month));
      if (!container.HasErrors())
      {
        container.Merge(ValidateYear(year));
      }

      Int32 yearInt;
      if (!container.HasErrors() && Int32.TryParse(year, out yearInt))
      {
        // When the parsed year equals the current year, a month earlier than the current month is
        // reported as expired, while the current month itself still passes. The parsed year is
        // compared here without the two-digit expansion used in ValidateYear.
        if (yearInt == DateTime.Now.Year)
        {
          Int32 monthInt;
          if (Int32.TryParse(month, out monthInt))
          {
            if (monthInt < DateTime.Now.Month)
            {
              container.Add(ValidationMessageType.ERROR, "validation_expiration_date_expired");
            }
          }
        }
      }

      return container;
    }

    #endregion Credit Card, Payment & Billing validation
    #endregion Validation methods

    /// <summary>
    /// Converts an integer value into inches into a string value in feet and inch format.
    /// </summary>
    /// <param name="height">The Height in integer inches.</param>
    /// <returns>A String representation of the inches in Feet and Inches.</returns>
    public static string ConvertInchesToFormattedFeetAndInches(string fmt, int height)
    {
      // Starts as null so any formatting failure returns null instead of a partial string.
      string height_feet_in = null;

      try
      {
        int feet_height = 0;
        int extra_height = 0;

        // Integer division and remainder split the inches, so 70 becomes 5 feet and 10 inches.
        feet_height = height / 12;
        extra_height = height % 12;

        // fmt receives feet as argument 0 and inches as argument 1. A format string with other
        // placeholders throws, and that is caught below.
        height_feet_in = String.Format(fmt, feet_height, extra_height);
      }
      catch (Exception ex)
      {
        // The failure is only logged, and the caller gets null.
        Logger.Instance.Error(ex, "Failed to convert height");
      }

      return height_feet_in;
    }

    /// <summary>
    /// Builds a fresh Visit around an existing server visit. Only the visit, doctor, video provider
    /// and communication method are filled, and all other selections keep their constructor
    /// defaults.
    /// </summary>
    public static Visit MakeVisit(PatientVisit patientVisit)
    {
      // creating visit object from reconnect
      Visit visit = new Visit();
      visit.PatientVisit = patientVisit;
      visit.Doctor = patientVisit.Doctor;
      visit.VideoProvider = patientVisit.VideoProvider;

      // Derives CurrentCommunicationMethod from the visit, so IsVideoVisit and IsPhoneVisit work
      // on the rebuilt object. Every visit that is not video is treated as phone.
      if (visit.PatientVisit.IsVideoVisit)
      {
        visit.CurrentCommunicationMethod = COMMUNICATION_METHOD_VIDEO;
      }
      else
      {
        visit.CurrentCommunicationMethod = COMMUNICATION_METHOD_PHONE;
      }

      return visit;
    }

    /// <summary>
    /// Sent as VisitType for every visit that is not scheduled.
    /// </summary>
    public static string ONDEMAND_VISIT = "ondemand";
    /// <summary>
    /// Static initializers run once, when the class is first initialized, so these default texts
    /// are resolved from Application.Context a single time and are not re-localized afterwards.
    /// </summary>
    public static string ONDEMAND_VISIT_CANCEL_ALERT_DESCRIPTION_DEFAULT = Localize.AlertDescriptionCancelOnDemandVisit.t(Application.Context);
    public static string SCHEDULED_VISIT_LEAVE_ALERT_DESCRIPTION_DEFAULT = Localize.AlertDescriptionLeaveScheduledVisit.t(Application.Context);
    /// <summary>
    /// Compared ignoring case by IsPhoneVisit and IsVideoVisit, and assigned by MakeVisit.
    /// </summary>
    public static string COMMUNICATION_METHOD_VIDEO = "video";
    public static string COMMUNICATION_METHOD_PHONE = "phone";

    // types of audio capture devices
    static string AUDIO_METHOD_DEVICE = "device";

    /// <summary>
    /// Builds an update visit request to match the current step.  Member variables not referenced
    /// in the request will not be serialized.
    /// </summary>
    /// <returns>UpdateVisitRequest</returns>
    private UpdateVisitRequest BuildUpdateVisitRequest()
    {
      // Each optional field is copied only when it is not null, so unset selections stay at the
      // request's defaults.
      UpdateVisitRequest request = new UpdateVisitRequest();
      // The audio method is always the device value, whatever the user chose elsewhere.
      request.AudioMethod = AUDIO_METHOD_DEVICE;
      if (CurrentCommunicationMethod != null) { request.CommunicationMethod = CurrentCommunicationMethod; }
      if (CurrentLastDoctorVisitDate != null) { request.LastDoctorVisitDate = CurrentLastDoctorVisitDate; }
      // The pharmacy id is cast to int, so its type must fit in that range.
      if (CurrentPharmacy != null) { request.PharmacyId = (int)CurrentPharmacy.PharmacyID; }
      if (CurrentContactNumber != null) { request.PhoneNumber = CurrentContactNumber; }
      if (CurrentReason != null) { request.Reason = CurrentReason.Reason; }
      if (CurrentServiceLine != null) { request.ServiceLineId = CurrentServiceLine.Id; }
      if (CurrentPatient != null) { request.PatientId = CurrentPatient.PatientIdEncrypted; }
      if (CurrentProvider != null) { request.ProviderId = CurrentProvider.ProviderIdEncrypted; }
      if (CurrentState != null) { request.StateId = CurrentState.Id; }
      // Copay and PatientVisitFee are both set from CurrentVisitFee every time, including to null.
      request.Copay = CurrentVisitFee;
      if (CurrentCouponCode != null) { request.CouponCode = CurrentCouponCode; }
      request.PatientVisitFee = CurrentVisitFee;

      // The scheduled branch runs only when a future PatientVisit is loaded. Otherwise the request
      // is marked on-demand and the scheduling fields are left unset.
      if (IsScheduledVisit)
      {
        if (RequestingPerson != null) { request.RequestingPerson = RequestingPerson; }
        if (ScheduledVisitEndTime != null) { request.ScheduledEnd = ScheduledVisitEndTime; }
        if (ScheduledVisitStartTime != null) { request.ScheduledStart = ScheduledVisitStartTime; }
        if (CurrentReason != null) { request.ScheduledVisitReason = CurrentReason.Reason; }
        // Runs after the general service line copy, so for scheduled visits CurrentServiceLineId
        // wins over CurrentServiceLine.Id when both are set.
        if (CurrentServiceLineId != null) { request.ServiceLineId = CurrentServiceLineId; }
        if (ServiceLineNameOptimizedScheduledVisit != null) { request.ServiceLineNameOptimizedScheduledVisit = ServiceLineNameOptimizedScheduledVisit; }
        if (ServiceLineVisitConsentEnabled != null) { request.ServiceLineVisitConsentEnabled = ServiceLineVisitConsentEnabled; }
        if (ServiceLineVisitConsentText != null) { request.ServiceLineVisitConsentText = ServiceLineVisitConsentText; }
        // The visit type, department, reason id and time zone come from the data SetVisitData
        // stored, and are copied even when those values are null.
        if (VisitData != null)
        {
          request.VisitType = VisitData.VisitType;
          request.DepartmentId = VisitData.DepartmentId;
          request.ScheduledReasonId = VisitData.ScheduledReasonId;
          request.ScheduledTimeZone = VisitData.ScheduledTimeZone;
        }
      }
      else
      {
        request.VisitType = ONDEMAND_VISIT;
      }

      // These four values are always copied, including a null NotifyPrimaryCare.
      request.NotifyPrimaryCare = CurrentNotifyPrimaryCare;
      request.RetailInsuranceCaptureEnabled = RetailInsuranceCaptureEnabled;
      request.IgnoreStateLicense = IgnoreStateLicense;
      request.CreatedFromExternalSource = CreatedFromExternalSource;

      // Pregnancy answers are sent only when the chosen service line asks pregnancy questions.
      // Otherwise none of these fields are set.
      if (CurrentServiceLine != null && CurrentServiceLine.ShowPregnancyQuestions && PregnancyInfo != null)
      {
        request.ShowPregnancyQuestions = CurrentServiceLine.ShowPregnancyQuestions;
        request.PregnancyAnswerId = PregnancyInfo.AreYouPregnant;
        request.PregnancyEstimatedDueDate = PregnancyInfo.EstimatedDueDate;
        request.FirstDateOfLastMenstrualPeriod = PregnancyInfo.LastMenstrualPeriod;
        request.IsBreastfeeding = PregnancyInfo.AreYouBreastfeeding;
      }

      return request;
    }
    /// <summary>
    /// Builds a confirm visit request from the current billing, payment option and visit fee.
    /// </summary>
    /// <returns>ConfirmVisitRequestRequest</returns>
    private ConfirmVisitRequestRequest BuildConfirmVisitRequest()
    {
      // The three blocks run in order, and later blocks overwrite earlier ones. For example a
      // saved payment option clears the save flag from a new card, and a zero fee then clears the
      // payment option id.
      ConfirmVisitRequestRequest request = new ConfirmVisitRequestRequest();
      // New card details are copied from CurrentBilling. The name on card comes from FirstName
      // only.
      if (CurrentBilling != null)
      {
        request.CVV2 = CurrentBilling.CVV2;
        request.CardNumber = CurrentBilling.CardNumber;
        request.Copay = CurrentVisitFee;
        request.ExpirationMonth = CurrentBilling.ExpirationDateMonth;
        request.ExpirationYear = CurrentBilling.ExpirationDateYear;
        request.NameOnCard = CurrentBilling.FirstName;
        request.PaymentOptionId = null;
        request.SavePaymentOption = CurrentBilling.SavePaymentOption;
        request.ZipCode = CurrentBilling.PostalCode;
      }
      // A saved option sets its id even when card fields were copied above. The id is cast to int.
      if (CurrentPaymentOption != null)
      {
        request.Copay = CurrentVisitFee;
        request.PaymentOptionId = (int)CurrentPaymentOption.UserPaymentOptionId;
        request.SavePaymentOption = false;
      }
      // Only an exact zero matches, not null. With zero the option id and save flag are cleared,
      // but any card fields copied above stay in the request.
      if (CurrentVisitFee == 0)
      {
        request.Copay = CurrentVisitFee;
        request.PaymentOptionId = null;
        request.SavePaymentOption = false;
      }

      return request;
    }

    /// <summary>
    /// Keeps the request as VisitData and copies its coupon, copay, licensed states, service line
    /// id, requester and schedule times into the matching properties. Passing null clears VisitData
    /// but leaves those copied properties unchanged.
    /// </summary>
    public void SetVisitData(UpdateVisitRequest updateVisitRequest)
    {
      VisitData = updateVisitRequest;

      if (updateVisitRequest != null)
      {
        CurrentCouponCode = updateVisitRequest.CouponCode;
        CurrentVisitFee = updateVisitRequest.Copay;
        ProviderLicensedStates = updateVisitRequest.ProviderLicensedStates;
        CurrentServiceLineId = updateVisitRequest.ServiceLineId;
        RequestingPerson = updateVisitRequest.RequestingPerson;
        ScheduledVisitEndTime = updateVisitRequest.ScheduledEnd;
        ScheduledVisitStartTime = updateVisitRequest.ScheduledStart;
      }
    }

    /// <summary>
    /// Limits used by the weight and height validators. The minimum of 1 applies to weight and
    /// total height, while feet and inches allow 0.
    /// </summary>
    const int MIN_HEIGHT_AND_WEIGHT = 1;
    const int MAX_WEIGHT = 999;
    const int MAX_HEIGHT_IN_FEET = 10;
    const int MAX_HEIGHT_IN_INCHES = 11;
    /// <summary>
    /// Works out to 10 × 12 + 11 = 131 inches, the largest total height that ValidateHeight
    /// accepts.
    /// </summary>
    const int MAX_TOTAL_HEIGHT_IN_INCHES = (MAX_HEIGHT_IN_FEET * 12) + MAX_HEIGHT_IN_INCHES;
  }
}
