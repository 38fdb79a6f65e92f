/*
 * The visit model and the types that come with it: participants, doctor and provider, service
 * lines, video session data, pregnancy answers, diagnostic orders and receipts. Most visit-state
 * properties compare VisitStatus against ordered numeric ranges. Whether ScheduledStartDateTime
 * has a value is what separates a scheduled visit from an on-demand one. Time checks compare the
 * schedule against DateTime.UtcNow, so scheduled times are taken to be UTC. Provider can be built
 * from a Doctor, copying its fields across under the provider's own names.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Mobile.DOL.Common
{
    public class PatientVisit
    {
        /// <summary>
        /// CommunicationMethod is compared to these two codes ignoring case, so "Video" and "VIDEO"
        /// also count as a video visit.
        /// </summary>
        public const string COMMUNICATION_METHOD_PHONE = "phone";
        public const string COMMUNICATION_METHOD_VIDEO = "video";

        // VisitStatus values as the server sends them.
        public const int VISIT_STATUS_REQUEST_COMPLETE = 1;
        /// <summary>
        /// The status codes rise in the order a visit moves through them, and the range checks
        /// below depend on that order. Renumbering a status or inserting a new one would change
        /// what those checks mean.
        /// </summary>
        public const int VISIT_STATUS_WAITING_ROOM = 2;
        public const int VISIT_STATUS_IN_EXAM = 3;
        public const int VISIT_STATUS_EXAM_COMPLETE = 4;
        public const int VISIT_STATUS_DISCHARGE_COMPLETE = 5;
        /// <summary>
        /// Cancelled has the highest code, so a "&gt;=" check counts it unless it is left out on
        /// purpose: IsRequestComplete leaves it out, but IsClosed counts a cancelled visit as
        /// closed.
        /// </summary>
        public const int VISIT_STATUS_CANCELLED = 6;

        public int PatientVisitId { get; set; }
        public string PatientVisitIdEncrypted { get; set; }
        public string PatientIdEncrypted { get; set; }
        public string PatientFullName { get; set; }
        public string RequestingUserIdEncrypted { get; set; }
        public int VisitStatus { get; set; }
        public DateTime VisitDate { get; set; }
        public DateTime? ScheduledStartDateTime { get; set; }
        public DateTime? ScheduledEndDateTime { get; set; }
        public string CommunicationMethod { get; set; }
        public string VisitPhoneNumber { get; set; }
        public string VisitReason { get; set; }
        public string VisitState { get; set; }
        public string VisitNotes { get; set; }
        public double? PatientCopay { get; set; }
        public bool IsConfirmed { get; set; }
        public bool IsReducedFlow { get; set; }
        public bool CreatedFromExternalSource { get; set; }
        public bool PromptForSurvey { get; set; }
        public string SurveyUrl { get; set; }
        public bool ShowProviderReadyPrompt { get; set; }
        public Doctor Doctor { get; set; }
        public VideoProvider VideoProvider { get; set; }

        public bool IsScheduled { get { return ScheduledStartDateTime.HasValue && !IsConfirmed; } } // awaiting the patient's confirmation
        /// <summary>
        /// A visit that is closed (status 4 to 6) is never a future visit, even if its start time
        /// is still ahead.
        /// </summary>
        public bool IsFutureVisit { get { return ScheduledStartDateTime.HasValue && ScheduledStartDateTime.Value > DateTime.UtcNow && !IsClosed; } }
        public bool IsPhoneVisit { get { return string.Equals(CommunicationMethod, COMMUNICATION_METHOD_PHONE, StringComparison.OrdinalIgnoreCase); } }
        public bool IsVideoVisit { get { return string.Equals(CommunicationMethod, COMMUNICATION_METHOD_VIDEO, StringComparison.OrdinalIgnoreCase); } }
        /// <summary>
        /// True for statuses 1 to 5. False for cancelled (6) and for an unset 0.
        /// </summary>
        public bool IsRequestComplete { get { return VisitStatus >= VISIT_STATUS_REQUEST_COMPLETE && VisitStatus != VISIT_STATUS_CANCELLED; } }
        public bool IsInWaitingRoom { get { return VisitStatus == VISIT_STATUS_WAITING_ROOM; } }
        // In progress: a scheduled visit from the waiting room on, an on-demand one from its completed request on.
        public bool IsVisitActive { get { return VisitStatus >= (ScheduledStartDateTime.HasValue ? VISIT_STATUS_WAITING_ROOM : VISIT_STATUS_REQUEST_COMPLETE) && VisitStatus <= VISIT_STATUS_IN_EXAM; } }
        public bool IsDischargeComplete { get { return VisitStatus == VISIT_STATUS_DISCHARGE_COMPLETE; } }
        /// <summary>
        /// Narrower than IsVisitActive: status 1 never allows a reconnect, even for an on-demand
        /// visit.
        /// </summary>
        public bool CanReconnectPatient { get { return VisitStatus == VISIT_STATUS_WAITING_ROOM || VisitStatus == VISIT_STATUS_IN_EXAM; } }

        [JsonIgnore]
        bool IsClosed { get { return VisitStatus >= VISIT_STATUS_EXAM_COMPLETE; } }

        // A scheduled visit can be joined from `minutesBefore` minutes before its start until its end.
        public bool CanConnectToScheduledVisit(int minutesBefore)
        {
            // On-demand visits (no start time) and closed visits can never be joined through this
            // path.
            if (!ScheduledStartDateTime.HasValue || IsClosed)
            {
                return false;
            }
            DateTime now = DateTime.UtcNow;
            // A missing end time falls back to one hour after the start. For example, with a start
            // of 10:00 UTC, minutesBefore of 15 and no end, the visit can be joined from 09:45
            // through 11:00, both ends included.
            DateTime end = ScheduledEndDateTime ?? ScheduledStartDateTime.Value.AddHours(1);
            // A negative minutesBefore moves the opening of the window to after the scheduled
            // start.
            return now >= ScheduledStartDateTime.Value.AddMinutes(-minutesBefore) && now <= end;
        }

        public bool IsCancellableOnDemandVisit()
        {
            // Only on-demand visits with status 1 or 2 qualify; once the exam has started (status
            // 3), the visit can no longer be cancelled.
            return !ScheduledStartDateTime.HasValue && VisitStatus >= VISIT_STATUS_REQUEST_COMPLETE && VisitStatus <= VISIT_STATUS_WAITING_ROOM;
        }
    }

    /// <summary>
    /// These values match VisitParticipant.VisitParticipantTypeId, which keeps the raw int and is
    /// compared against them after a cast.
    /// </summary>
    public enum VisitParticipantType
    {
        Patient = 1,
        VideoProvider = 2,
        FamilyMember = 3,
        ExternalProvider = 4,
        Interpreter = 5
    }

    public class VisitParticipant
    {
        public string ParticipantIdEncrypted { get; set; }
        public string VisitIdEncrypted { get; set; }
        public string ParticipantName { get; set; }
        public string ParticipantEmail { get; set; }
        public int VisitParticipantTypeId { get; set; }
        public string VideoId { get; set; }
        public bool IsConnected { get; set; }

        public bool IsPatient { get { return VisitParticipantTypeId == (int)VisitParticipantType.Patient; } }

        public int IntegerVideoId
        {
            // A VideoId that is null, not a number or out of int range becomes 0, so 0 cannot be
            // told apart from a real "0".
            get { int id; return int.TryParse(VideoId, out id) ? id : 0; }
        }

        public bool IsInvitedFamilyMember { get { return VisitParticipantTypeId == (int)VisitParticipantType.FamilyMember; } }
        public bool IsExternalProvider { get { return VisitParticipantTypeId == (int)VisitParticipantType.ExternalProvider; } }
    }

    public class Doctor
    {
        public string DoctorIdEncrypted { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string DisplayName { get; set; }
        public string DisplayNameLong { get; set; }
        public string Description { get; set; }
        public string PictureUrl { get; set; }
    }

    public class Provider
    {
        public Provider() { }

        /// <summary>
        /// doctor must not be null, because its members are read directly. DisplayNameLong falls
        /// back to DisplayName only when it is null, not when it is empty.
        /// </summary>
        public Provider(Doctor doctor)
        {
            ProviderIdEncrypted = doctor.DoctorIdEncrypted;
            DisplayNameShort = doctor.DisplayName;
            DisplayNameLong = doctor.DisplayNameLong ?? doctor.DisplayName;
            Biography = doctor.Description;
            ProfilePictureUrl = doctor.PictureUrl;
        }

        public string ProviderIdEncrypted { get; set; }
        public string DisplayNameShort { get; set; }
        public string DisplayNameLong { get; set; }
        public string Biography { get; set; }
        public string ProfilePictureUrl { get; set; }
        /// <summary>
        /// Starts empty, but the setter can still assign null, which is why SpecialtyNames checks
        /// for it.
        /// </summary>
        public List<string> Specialties { get; set; } = new List<string>();

        public string SpecialtyNames
        {
            // For example, ["Family Medicine","Pediatrics"] gives "Family Medicine, Pediatrics",
            // and an empty or null list gives an empty string.
            get { return Specialties == null ? string.Empty : string.Join(", ", Specialties); }
        }
    }

    public class MedicalSpecialty
    {
        public int Id { get; set; }
        public string SpecialtyName { get; set; }
    }

    public class ServiceLine
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// A service line counts as available unless the payload says otherwise.
        /// </summary>
        public bool Available { get; set; } = true;
        public string UnavailableReason { get; set; }
        public decimal? Copay { get; set; }
        /// <summary>
        /// Like VisitReasons below, this starts as an empty list, so it can be enumerated even when
        /// the payload leaves it out.
        /// </summary>
        public List<CommunicationMethod> CommunicationMethods { get; set; } = new List<CommunicationMethod>();
        public bool CanChooseProvider { get; set; }
        public bool IsVideoRequired { get; set; }
        public bool IsVideoRequiredAndCannotFallBackToPhone { get; set; }
        public bool IsCoreBhServiceLine { get; set; }
        public bool HasRteBenefits { get; set; }
        public bool RetailInsuranceCaptureEnabled { get; set; }
        public bool AllowContinueWithoutInsuranceValue { get; set; }
        public string ContinueWithoutInsuranceButtonName { get; set; }
        public bool NotifyPrimaryCare { get; set; }
        public string PaymentCollectionTitle { get; set; }
        public string PaymentCollectionMessage { get; set; }
        public string ZeroPaymentAlternateMessage { get; set; }
        public bool PharmacySelectionRequired { get; set; }
        public bool PharmacyStateMatchRule { get; set; }
        public string PrivacyPolicyUrl { get; set; }
        public string TermsAndConditionsUrl { get; set; }
        public string VisitConsentText { get; set; }
        public bool ShowPregnancyQuestions { get; set; }
        public bool WillOverflow { get; set; }
        public List<VisitReason> VisitReasons { get; set; } = new List<VisitReason>();

        public override string ToString() { return DisplayName; }
    }

    public class CommunicationMethod
    {
        public string Code { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Uses Code when Name is null, so a method with no name still shows some text.
        /// </summary>
        public override string ToString() { return Name ?? Code; }
    }

    public class VisitReason
    {
        public int ReasonId { get; set; }
        public string Reason { get; set; }

        public override string ToString() { return Reason; }
    }

    public class VideoProvider
    {
        public string ApiKey { get; set; }
        public string SessionId { get; set; }
        public string Token { get; set; }
        public string ConferenceLoggingToken { get; set; }
    }

    public class PatientVisitImage
    {
        public string ImageFileName { get; set; }
        public string ImageUrl { get; set; }
    }

    public class PregnancyInfo
    {
        public int? AreYouPregnant { get; set; }
        public bool? AreYouBreastfeeding { get; set; }
        public DateTime? EstimatedDueDate { get; set; }
        public DateTime? LastMenstrualPeriod { get; set; }
    }

    public class PregnancyAnswer
    {
        public int PregnancyAnswerId { get; set; }
        public string PregnancyAnswerText { get; set; }

        public override string ToString() { return PregnancyAnswerText; }
    }

    public class AdvertisementImage
    {
        public string ImageUrl { get; set; }
        public string MediaUrl { get; set; }
    }

    public class AdvertisementVideo
    {
        public string Mp4Url { get; set; }
        public string LoadingImageUrl { get; set; }
    }

    /// <summary>
    /// DiagnosticOrder.Type holds one of these two values.
    /// </summary>
    public enum DiagnosticOrderTypes
    {
        Lab = 1,
        Radiology = 2
    }

    public class DiagnosticOrder
    {
        public string OrderId { get; set; }
        public DiagnosticOrderTypes Type { get; set; }
        public string Description { get; set; }
        public DateTime SubmittedDate { get; set; }
        public string DiagnosticOrderUrl { get; set; }
        public string DiagnosticResultUrl { get; set; }
        public bool IsDiagnosticResultAvailable { get; set; }
    }

    public class Receipt
    {
        /// <summary>
        /// The receipt document, held in memory as raw bytes.
        /// </summary>
        public byte[] Pdf { get; set; }
    }

    // What EventService.LogVideoEvents carries; nothing in the app creates one.
    public class VideoEventMessage
    {
    }
}
