/*
 * Gives typed methods for the "PatientVisit" group of operations: visit requests and service
 * lines, starting and confirming visits, waiting room and participants, scheduled-visit checks,
 * discharge, receipt and images. Each method is one expression that passes an operation name and
 * an anonymous argument object to the inherited Call and returns its task unchanged, so no result
 * is awaited or inspected here. Visit ids go out as VisitIdEncrypted whatever the parameter is
 * called (visitId, visitIdEncrypted, patientVisitIdEncrypted), so renaming parameters is harmless
 * while renaming an anonymous property changes what Call receives. The later namespace blocks
 * declare UpdateVisitRequest and the response types, which hold only settable properties and no
 * logic.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Mobile.DOL.Common;
using Mobile.SAL.Common.DataTransferObjects.Response;

namespace Mobile.SAL.Common.ServiceAccess
{
    /// <summary>
    /// The constructor only hands the fixed name "PatientVisit" and the credentials to ServiceBase;
    /// the class keeps no state of its own.
    /// </summary>
    public class PatientVisitService : ServiceBase
    {
        public PatientVisitService(string userName, string password) : base("PatientVisit", userName, password) { }

        /// <summary>
        /// The response's Copay is a non-nullable float, while the other copay fields here are
        /// decimal?, so moving a value between them needs an explicit conversion and has no null
        /// case.
        /// </summary>
        public Task<ApplyCouponResponse> ApplyCoupon(string visitIdEncrypted, string couponCode)
            => Call<ApplyCouponResponse>("ApplyCoupon", new { VisitIdEncrypted = visitIdEncrypted, CouponCode = couponCode });

        /// <summary>
        /// Sends only the visit id and gets back the bare ServiceResponse.
        /// </summary>
        public Task<ServiceResponse> SurveyIssued(string visitIdEncrypted)
            => Call<ServiceResponse>("SurveyIssued", new { VisitIdEncrypted = visitIdEncrypted });

        /// <summary>
        /// visitStateId is an int and visitType a string, both passed unchanged; the response is
        /// the same VisitRequestResponse that GetServiceLines returns, with a VisitId and
        /// ServiceLines.
        /// </summary>
        public Task<VisitRequestResponse> VisitRequests(string patientIdEncrypted, int visitStateId, string visitType)
            => Call<VisitRequestResponse>("VisitRequests", new { PatientIdEncrypted = patientIdEncrypted, VisitStateId = visitStateId, VisitType = visitType });

        /// <summary>
        /// The whole UpdateVisitRequest object goes under Request, and visitId is sent as
        /// VisitIdEncrypted despite the parameter name.
        /// </summary>
        public Task<UpdateVisitRequestResponse> UpdateVisitRequest(string visitId, UpdateVisitRequest request)
            => Call<UpdateVisitRequestResponse>("UpdateVisitRequest", new { VisitIdEncrypted = visitId, Request = request });

        /// <summary>
        /// Returns the same response type as UpdateVisitRequest, with the data in
        /// GetUpdateVisitRequestResponse, so one UpdateVisitRequest object can be read here, edited
        /// and passed back.
        /// </summary>
        public Task<UpdateVisitRequestResponse> GetVisitRequest(string visitId)
            => Call<UpdateVisitRequestResponse>("GetVisitRequest", new { VisitIdEncrypted = visitId });

        /// <summary>
        /// serviceLineId is sent as ServiceLineId; the response holds only a nullable Copay.
        /// </summary>
        public Task<ServiceLineWithRteResponse> UpdateServiceLineWithRTE(string visitId, string serviceLineId)
            => Call<ServiceLineWithRteResponse>("UpdateServiceLineWithRTE", new { VisitIdEncrypted = visitId, ServiceLineId = serviceLineId });

        public Task<VisitRequestResponse> GetServiceLines(string visitId)
            => Call<VisitRequestResponse>("GetServiceLines", new { VisitIdEncrypted = visitId });

        /// <summary>
        /// The nested AverageWaitTime pairs each value (WaitTime, VisitsInQueueBeforeCurrentVisit)
        /// with its own Display boolean.
        /// </summary>
        public Task<GetAverageWaitTimeResponse> GetAverageWaitTime(string patientVisitIdEncrypted)
            => Call<GetAverageWaitTimeResponse>("GetAverageWaitTime", new { VisitIdEncrypted = patientVisitIdEncrypted });

        /// <summary>
        /// stateId is long? here but int in Start and UpdateState; a null goes to Call as null.
        /// </summary>
        public Task<GetDoctorOnCallResponse> GetDoctorOnCall(long? stateId)
            => Call<GetDoctorOnCallResponse>("GetDoctorOnCall", new { StateId = stateId });

        /// <summary>
        /// The platform strings and the three capability booleans are sent with the visit id;
        /// EnterWaitingRoom sends the same set plus StationId.
        /// </summary>
        public Task<ServiceResponse> ConfirmVisit(string visitIdEncrypted, string platform, string notifToken, string videoPlatformVersion, bool videoCapable, bool micCapable, bool speakerCapable)
            => Call<ServiceResponse>("ConfirmVisit", new { VisitIdEncrypted = visitIdEncrypted, Platform = platform, NotifToken = notifToken,
                VideoPlatformVersion = videoPlatformVersion, VideoCapable = videoCapable, MicCapable = micCapable, SpeakerCapable = speakerCapable });

        /// <summary>
        /// isScheduledVisit is sent as IsScheduledVisit; the reply is the bare ServiceResponse.
        /// </summary>
        public Task<ServiceResponse> CancelVisit(string visitIdEncrypted, bool isScheduledVisit)
            => Call<ServiceResponse>("CancelVisit", new { VisitIdEncrypted = visitIdEncrypted, IsScheduledVisit = isScheduledVisit });

        /// <summary>
        /// forceReschedule is sent as ForceReschedule alongside the visit id.
        /// </summary>
        public Task<ServiceResponse> RescheduleVisit(string visitIdEncrypted, bool forceReschedule)
            => Call<ServiceResponse>("RescheduleVisit", new { VisitIdEncrypted = visitIdEncrypted, ForceReschedule = forceReschedule });

        public Task<ServiceResponse> SendReminder(string visitIdEncrypted)
            => Call<ServiceResponse>("SendReminder", new { VisitIdEncrypted = visitIdEncrypted });

        /// <summary>
        /// The returned InitiateVisitResponse is the broadest reply here, with lists of states,
        /// patients, visit reasons and pregnancy answers, consent strings, URLs and many booleans.
        /// </summary>
        public Task<InitiateVisitResponse> Initiate(string patientVisitIdEncrypted)
            => Call<InitiateVisitResponse>("Initiate", new { VisitIdEncrypted = patientVisitIdEncrypted });

        /// <summary>
        /// Sixteen positional parameters with long runs of strings and booleans, so named arguments
        /// prevent silent swaps. The booleans come as video, mic, speaker here but as mic, speaker,
        /// video in UpdateHardwareCapabilities. lastDrVisit is sent as LastDoctorVisit, and weight
        /// comes before height, both plain ints.
        /// </summary>
        public Task<StartVisitResponse> Start(string patientIdEncrypted, string doctorIdEncrypted, int stateId, string visitReason, string phoneNumber,
            bool videoCapable, bool micCapable, bool speakerCapable, string notifToken, string platform, int weight, int height, DateTime? lastDrVisit,
            string videoPlatformVersion, string communicationMethod, string audioMethod)
            => Call<StartVisitResponse>("Start", new { PatientIdEncrypted = patientIdEncrypted, DoctorIdEncrypted = doctorIdEncrypted, StateId = stateId,
                VisitReason = visitReason, PhoneNumber = phoneNumber, VideoCapable = videoCapable, MicCapable = micCapable, SpeakerCapable = speakerCapable,
                NotifToken = notifToken, Platform = platform, Weight = weight, Height = height, LastDoctorVisit = lastDrVisit,
                VideoPlatformVersion = videoPlatformVersion, CommunicationMethod = communicationMethod, AudioMethod = audioMethod });

        /// <summary>
        /// Boolean order here is mic, speaker, video, unlike Start and ConfirmVisit, which take
        /// video first.
        /// </summary>
        public Task<ServiceResponse> UpdateHardwareCapabilities(string patientVisitIdEncrypted, string videoPlatformVersion, bool micCapable, bool speakerCapable, bool videoCapable)
            => Call<ServiceResponse>("UpdateHardwareCapabilities", new { VisitIdEncrypted = patientVisitIdEncrypted, VideoPlatformVersion = videoPlatformVersion,
                MicCapable = micCapable, SpeakerCapable = speakerCapable, VideoCapable = videoCapable });

        /// <summary>
        /// height comes before weight here, the reverse of Start; both are ints, so swapped
        /// arguments compile.
        /// </summary>
        public Task<ServiceResponse> UpdatePatient(string patientVisitIdEncrypted, string patientIdEncrypted, int height, int weight)
            => Call<ServiceResponse>("UpdatePatient", new { VisitIdEncrypted = patientVisitIdEncrypted, PatientIdEncrypted = patientIdEncrypted, Height = height, Weight = weight });

        /// <summary>
        /// UpdateReason through UpdatePhoneNumber each send the visit id plus one field and return
        /// a bare ServiceResponse; the same fields also exist on UpdateVisitRequest, which
        /// UpdateVisitRequest sends in a single call.
        /// </summary>
        public Task<ServiceResponse> UpdateReason(string patientVisitIdEncrypted, string reason)
            => Call<ServiceResponse>("UpdateReason", new { VisitIdEncrypted = patientVisitIdEncrypted, Reason = reason });

        /// <summary>
        /// stateId is an int here, while GetDoctorOnCall takes a long?.
        /// </summary>
        public Task<ServiceResponse> UpdateState(string patientVisitIdEncrypted, int stateId)
            => Call<ServiceResponse>("UpdateState", new { VisitIdEncrypted = patientVisitIdEncrypted, StateId = stateId });

        public Task<ServiceResponse> UpdateCommunicationMethod(string patientVisitIdEncrypted, string communicationMethod)
            => Call<ServiceResponse>("UpdateCommunicationMethod", new { VisitIdEncrypted = patientVisitIdEncrypted, CommunicationMethod = communicationMethod });

        public Task<ServiceResponse> UpdateProvider(string patientVisitIdEncrypted, string providerIdEncrypted)
            => Call<ServiceResponse>("UpdateProvider", new { VisitIdEncrypted = patientVisitIdEncrypted, ProviderIdEncrypted = providerIdEncrypted });

        /// <summary>
        /// date is a non-nullable DateTime sent as Date, whereas
        /// UpdateVisitRequest.LastDoctorVisitDate is nullable.
        /// </summary>
        public Task<ServiceResponse> UpdateLastDoctorVisitDate(string patientVisitIdEncrypted, DateTime date)
            => Call<ServiceResponse>("UpdateLastDoctorVisitDate", new { VisitIdEncrypted = patientVisitIdEncrypted, Date = date });

        /// <summary>
        /// pharmacyId is long? while UpdateVisitRequest.PharmacyId is int?, so a value read from
        /// that object converts implicitly to this parameter.
        /// </summary>
        public Task<ServiceResponse> UpdatePharmacy(string patientVisitIdEncrypted, long? pharmacyId)
            => Call<ServiceResponse>("UpdatePharmacy", new { VisitIdEncrypted = patientVisitIdEncrypted, PharmacyId = pharmacyId });

        public Task<ServiceResponse> UpdatePhoneNumber(string patientVisitIdEncrypted, string phoneNumber)
            => Call<ServiceResponse>("UpdatePhoneNumber", new { VisitIdEncrypted = patientVisitIdEncrypted, PhoneNumber = phoneNumber });

        /// <summary>
        /// stationId is the only input beyond ConfirmVisit's set; the response adds a Doctor, a
        /// VideoProvider and two message strings.
        /// </summary>
        public Task<EnterWaitingRoomResponse> EnterWaitingRoom(string patientVisitIdEncrypted, string platform, string notifToken, string videoPlatformVersion,
            bool videoCapable, bool micCapable, bool speakerCapable, string stationId)
            => Call<EnterWaitingRoomResponse>("EnterWaitingRoom", new { VisitIdEncrypted = patientVisitIdEncrypted, Platform = platform, NotifToken = notifToken,
                VideoPlatformVersion = videoPlatformVersion, VideoCapable = videoCapable, MicCapable = micCapable, SpeakerCapable = speakerCapable, StationId = stationId });

        /// <summary>
        /// Uses the same EnterWaitingRoomResponse but sends no capability flags, only the
        /// participant and visit ids, platform and notification token.
        /// </summary>
        public Task<EnterWaitingRoomResponse> ParticipantEnterExamRoom(string participantIdEncrypted, string visitIdEncrypted, string platform, string notifToken)
            => Call<EnterWaitingRoomResponse>("ParticipantEnterExamRoom", new { ParticipantIdEncrypted = participantIdEncrypted, VisitIdEncrypted = visitIdEncrypted,
                Platform = platform, NotifToken = notifToken });

        /// <summary>
        /// Only the visit id is sent; the response carries banner images, a video and an auto-play
        /// flag.
        /// </summary>
        public Task<GetAdvertisementsResponse> GetWaitingRoomAdvertisements(string patientVisitIdEncrypted)
            => Call<GetAdvertisementsResponse>("GetWaitingRoomAdvertisements", new { VisitIdEncrypted = patientVisitIdEncrypted });

        public Task<VisitParticipantsGetResponse> GetVisitParticipants(string patientVisitIdEncrypted)
            => Call<VisitParticipantsGetResponse>("GetVisitParticipants", new { VisitIdEncrypted = patientVisitIdEncrypted });

        /// <summary>
        /// participantName and participantEmail go out as Name and Email; sendInviteNow is passed
        /// through unchanged.
        /// </summary>
        public Task<VisitParticipantInviteResponse> InviteVisitParticipant(string patientVisitIdEncrypted, string participantName, string participantEmail, bool sendInviteNow)
            => Call<VisitParticipantInviteResponse>("InviteVisitParticipant", new { VisitIdEncrypted = patientVisitIdEncrypted, Name = participantName,
                Email = participantEmail, SendInviteNow = sendInviteNow });

        /// <summary>
        /// Compared with InviteVisitParticipant it adds ParticipantIdEncrypted and
        /// ResendOnlyOnUpdate to the payload.
        /// </summary>
        public Task<VisitParticipantInviteResponse> UpdateVisitParticipant(string patientVisitIdEncrypted, string participantIdEncrypted, string participantName,
            string participantEmail, bool resendOnlyOnUpdate, bool sendInviteNow)
            => Call<VisitParticipantInviteResponse>("UpdateVisitParticipant", new { VisitIdEncrypted = patientVisitIdEncrypted, ParticipantIdEncrypted = participantIdEncrypted,
                Name = participantName, Email = participantEmail, ResendOnlyOnUpdate = resendOnlyOnUpdate, SendInviteNow = sendInviteNow });

        public Task<ServiceResponse> DeleteVisitParticipant(string participantIdEncrypted)
            => Call<ServiceResponse>("DeleteVisitParticipant", new { ParticipantIdEncrypted = participantIdEncrypted });

        /// <summary>
        /// Only the token is sent, with no visit id; the response returns the participant, all
        /// participants and a VideoProvider.
        /// </summary>
        public Task<ValidateParticipantTokenResponse> ValidateVisitParticipantToken(string token)
            => Call<ValidateParticipantTokenResponse>("ValidateVisitParticipantToken", new { Token = token });

        /// <summary>
        /// visitId is sent as VisitIdEncrypted alongside Token; the response holds two booleans.
        /// </summary>
        public Task<ValidateScheduledVisitTokenResponse> ValidateScheduledVisitToken(string visitId, string token)
            => Call<ValidateScheduledVisitTokenResponse>("ValidateScheduledVisitToken", new { VisitIdEncrypted = visitId, Token = token });

        /// <summary>
        /// ConnectToScheduledVisitResponse declares nothing beyond ServiceResponse.
        /// </summary>
        public Task<ConnectToScheduledVisitResponse> ConnectToScheduledVisit(string patientVisitIdEncrypted)
            => Call<ConnectToScheduledVisitResponse>("ConnectToScheduledVisit", new { VisitIdEncrypted = patientVisitIdEncrypted });

        /// <summary>
        /// The response returns ReasonCode, Title and Message as plain strings.
        /// </summary>
        public Task<VerifyScheduledVisitConnectionStatusResponse> VerifyScheduledVisitConnectionStatus(string patientVisitIdEncrypted)
            => Call<VerifyScheduledVisitConnectionStatusResponse>("VerifyScheduledVisitConnectionStatus", new { VisitIdEncrypted = patientVisitIdEncrypted });

        /// <summary>
        /// Returns discharge, release note, pharmacy, reference materials and visit tracking
        /// together in one response.
        /// </summary>
        public Task<DischargeResponse> GetDischarge(string patientVisitIdEncrypted)
            => Call<DischargeResponse>("GetDischarge", new { VisitIdEncrypted = patientVisitIdEncrypted });

        public Task<ReceiptResponse> GetReceipt(string patientVisitIdEncrypted)
            => Call<ReceiptResponse>("GetReceipt", new { VisitIdEncrypted = patientVisitIdEncrypted });

        /// <summary>
        /// GetVisits and GetActiveVisits take no inputs and share PatientVisitsResponse; only the
        /// operation name differs.
        /// </summary>
        public Task<PatientVisitsResponse> GetVisits()
            => Call<PatientVisitsResponse>("GetVisits");

        public Task<PatientVisitsResponse> GetActiveVisits()
            => Call<PatientVisitsResponse>("GetActiveVisits");

        /// <summary>
        /// ImageList, AddImage and RemoveImage all return PatientVisitImageListResponse, so each
        /// add or remove hands back the image list and a Uri.
        /// </summary>
        public Task<PatientVisitImageListResponse> ImageList(string patientVisitIdEncrypted)
            => Call<PatientVisitImageListResponse>("ImageList", new { VisitIdEncrypted = patientVisitIdEncrypted });

        /// <summary>
        /// image is a byte array, unlike the string image data in PatientDetailService; null or
        /// empty arrays are not checked here.
        /// </summary>
        public Task<PatientVisitImageListResponse> AddImage(string patientVisitIdEncrypted, string filename, byte[] image)
            => Call<PatientVisitImageListResponse>("AddImage", new { VisitIdEncrypted = patientVisitIdEncrypted, FileName = filename, Image = image });

        /// <summary>
        /// Needs both the visit and the patient id plus the file name, sent as FileName.
        /// </summary>
        public Task<PatientVisitImageListResponse> RemoveImage(string patientVisitIdEncrypted, string patientIdEncrypted, string filename)
            => Call<PatientVisitImageListResponse>("RemoveImage", new { VisitIdEncrypted = patientVisitIdEncrypted, PatientIdEncrypted = patientIdEncrypted, FileName = filename });

        /// <summary>
        /// The email is sent as Email next to the visit id; the reply is the bare ServiceResponse.
        /// </summary>
        public Task<ServiceResponse> RequestMedicalReleaseForm(string patientVisitIdEncrypted, string email)
            => Call<ServiceResponse>("RequestMedicalReleaseForm", new { VisitIdEncrypted = patientVisitIdEncrypted, Email = email });

        /// <summary>
        /// Sends only the visit id and returns the bare ServiceResponse.
        /// </summary>
        public Task<ServiceResponse> VideoStarted(string visitIdEncrypted)
            => Call<ServiceResponse>("VideoStarted", new { VisitIdEncrypted = visitIdEncrypted });
    }
}

namespace Mobile.SAL.Common.DataTransferObjects.Response
{
    // A visit request's data; in the Response namespace because UIHelper reads it with only that imported.
    public class UpdateVisitRequest
    {
        /// <summary>
        /// Mixes fields that the single-field Update methods set one at a time (Reason, StateId,
        /// PharmacyId, PhoneNumber, CommunicationMethod, ProviderId, LastDoctorVisitDate) with
        /// schedule, consent, fee and pregnancy data; ids are strings except StateId and
        /// PharmacyId, which are int?.
        /// </summary>
        public string AudioMethod { get; set; }
        public string CommunicationMethod { get; set; }
        public DateTime? LastDoctorVisitDate { get; set; }
        public int? PharmacyId { get; set; }
        public string PhoneNumber { get; set; }
        public string Reason { get; set; }
        public string ServiceLineId { get; set; }
        public string PatientId { get; set; }
        public string ProviderId { get; set; }
        public int? StateId { get; set; }
        /// <summary>
        /// Copay and PatientVisitFee are decimal?, unlike the float Copay in ApplyCouponResponse.
        /// </summary>
        public decimal? Copay { get; set; }
        public string CouponCode { get; set; }
        public decimal? PatientVisitFee { get; set; }
        public string RequestingPerson { get; set; }
        public DateTime? ScheduledStart { get; set; }
        public DateTime? ScheduledEnd { get; set; }
        public string ScheduledVisitReason { get; set; }
        public string ServiceLineNameOptimizedScheduledVisit { get; set; }
        public ServiceLine ServiceLineOptimizedScheduledVisit { get; set; }
        public bool? ServiceLineVisitConsentEnabled { get; set; }
        public string ServiceLineVisitConsentText { get; set; }
        public string VisitType { get; set; }
        public string DepartmentId { get; set; }
        public string ScheduledReasonId { get; set; }
        public string ScheduledTimeZone { get; set; }
        public bool? NotifyPrimaryCare { get; set; }
        /// <summary>
        /// These four are plain bool, so an unset value reads as false, whereas neighbours such as
        /// NotifyPrimaryCare and IsBreastfeeding are bool? and can stay null.
        /// </summary>
        public bool RetailInsuranceCaptureEnabled { get; set; }
        public bool IgnoreStateLicense { get; set; }
        public bool CreatedFromExternalSource { get; set; }
        public bool ShowPregnancyQuestions { get; set; }
        /// <summary>
        /// The pregnancy fields are all nullable, so each can be left unset independently of
        /// ShowPregnancyQuestions.
        /// </summary>
        public long? PregnancyAnswerId { get; set; }
        public DateTime? PregnancyEstimatedDueDate { get; set; }
        public DateTime? FirstDateOfLastMenstrualPeriod { get; set; }
        public bool? IsBreastfeeding { get; set; }
        public List<State> ProviderLicensedStates { get; set; }
    }
}

namespace Mobile.SAL.Common.DataTransferObjects.Response
{
    public class ApplyCouponResponse : ServiceResponse
    {
        public float Copay { get; set; }
    }

    public class VisitRequestResponse : ServiceResponse
    {
        public string VisitId { get; set; }
        public List<ServiceLine> ServiceLines { get; set; }
    }

    public class UpdateVisitRequestResponse : ServiceResponse
    {
        /// <summary>
        /// Holds the full UpdateVisitRequest for both GetVisitRequest and UpdateVisitRequest.
        /// </summary>
        public UpdateVisitRequest GetUpdateVisitRequestResponse { get; set; }
    }

    public class ServiceLineWithRteResponse : ServiceResponse
    {
        public decimal? Copay { get; set; }
    }

    /// <summary>
    /// WaitTime is a TimeSpan and the queue count an int; neither is nullable, so unset values read
    /// as zero.
    /// </summary>
    public class AverageWaitTime
    {
        public bool DisplayWaitTime { get; set; }
        public TimeSpan WaitTime { get; set; }
        public bool DisplayVisitsInQueueBeforeCurrentVisit { get; set; }
        public int VisitsInQueueBeforeCurrentVisit { get; set; }
    }

    public class GetAverageWaitTimeResponse : ServiceResponse
    {
        public AverageWaitTime AverageWaitTime { get; set; }
    }

    public class GetDoctorOnCallResponse : ServiceResponse
    {
        public Doctor DoctorOnCall { get; set; }
    }

    /// <summary>
    /// Exit messages are split into scheduled and on-demand versions; the other-reason text pairs
    /// with DisplayOtherReasonDetails.
    /// </summary>
    public class InitiateVisitResponse : ServiceResponse
    {
        public string ScheduledVisitExitMessage { get; set; }
        public string OnDemandVisitExitMessage { get; set; }
        public List<State> States { get; set; }
        public List<Patient> Patients { get; set; }
        public List<VisitReason> VisitReasons { get; set; }
        public List<PregnancyAnswer> PregnancyAnswers { get; set; }
        public string TermsAndConditionsUrl { get; set; }
        public string HipaaUrl { get; set; }
        public string ConsentString { get; set; }
        public string ConsentValueOne { get; set; }
        public string ConsentValueTwo { get; set; }
        public bool IsVisitPreventedWithoutVideo { get; set; }
        public bool IsSelectProviderQuestionEnabled { get; set; }
        public bool IsLastDoctorVisitQuestionEnabled { get; set; }
        public bool DisplayMessageForScheduledVisitConnectPeriod { get; set; }
        public bool DisplayMessageForScheduledVisitWarningPeriod { get; set; }
        public bool PharmacySelectionRequired { get; set; }
        public bool AllStatesRequireVideo { get; set; }
        public bool LimitVisitsToRequestingPerson { get; set; }
        public bool VisitRequestsRestricted { get; set; }
        public string VisitRequestRestrictionTitle { get; set; }
        public string VisitRequestRestrictionMessage { get; set; }
        public bool DisplayOtherReasonDetails { get; set; }
        public string OtherReasonDetails { get; set; }
    }

    public class StartVisitResponse : ServiceResponse
    {
        public PatientVisit PatientVisit { get; set; }
        public VideoProvider VideoProvider { get; set; }
        public Doctor Doctor { get; set; }
    }

    public class EnterWaitingRoomResponse : ServiceResponse
    {
        public Doctor Doctor { get; set; }
        public VideoProvider VideoProvider { get; set; }
        public string PatientExamClientProviderOnDemandVisitMessage { get; set; }
        public string PatientExamDorvoraProviderOnDemandVisitMessage { get; set; }
    }

    public class GetAdvertisementsResponse : ServiceResponse
    {
        public List<AdvertisementImage> BannerAdvertisements { get; set; }
        public AdvertisementVideo Video { get; set; }
        public bool ShouldVideoAutoPlay { get; set; }
    }

    public class VisitParticipantsGetResponse : ServiceResponse
    {
        public List<VisitParticipant> AllParticipants { get; set; }
    }

    public class VisitParticipantInviteResponse : ServiceResponse
    {
        public VisitParticipant Participant { get; set; }
    }

    public class ValidateParticipantTokenResponse : ServiceResponse
    {
        public VisitParticipant Participant { get; set; }
        public List<VisitParticipant> AllParticipants { get; set; }
        public VideoProvider VideoProvider { get; set; }
    }

    public class ValidateScheduledVisitTokenResponse : ServiceResponse
    {
        public bool UserExists { get; set; }
        public bool HasRequestingPersonId { get; set; }
    }

    /// <summary>
    /// Has no members of its own, so only what ServiceResponse carries comes back.
    /// </summary>
    public class ConnectToScheduledVisitResponse : ServiceResponse
    {
    }

    public class VerifyScheduledVisitConnectionStatusResponse : ServiceResponse
    {
        public string ReasonCode { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Every member is a reference with no initializer, so any part can be null on a new instance.
    /// </summary>
    public class DischargeResponse : ServiceResponse
    {
        public Discharge Discharge { get; set; }
        public DischargeReleaseNote DischargeReleaseNote { get; set; }
        public Pharmacy Pharmacy { get; set; }
        public List<ReferenceDocument> ReferenceMaterials { get; set; }
        public VisitTracking VisitTracking { get; set; }
    }

    public class ReceiptResponse : ServiceResponse
    {
        public Receipt Receipt { get; set; }
    }

    public class PatientVisitsResponse : ServiceResponse
    {
        public List<PatientVisit> PatientVisits { get; set; }
    }

    /// <summary>
    /// Uri is a single string alongside the image list.
    /// </summary>
    public class PatientVisitImageListResponse : ServiceResponse
    {
        public string Uri { get; set; }
        public List<PatientVisitImage> PatientVisitImages { get; set; }
    }
}
