using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Android.Content;

namespace Mobile.Util.Common.Localization
{
    // Text keys: each value is the English text; t(context) shows the app string resource named after the key
    // ("AlertTitleError", else "alert_title_error") when the app has one.
    public static class Localize
    {
        public const string AlertDescriptionCancelOnDemandVisit = "Cancel on demand visit";
        public const string AlertDescriptionLeaveScheduledVisit = "Leave scheduled visit";
        public const string AlertLaunchThirdPartyLoginPageFailure = "Alert launch third party login page failure";
        public const string AlertMessageNotificationsDisabledPhoneVisit = "Notifications disabled phone visit";
        public const string AlertMessageNotificationsDisabledVideoVisit = "Notifications disabled video visit";
        public const string AlertTitleActiveEvisit = "Active Evisit";
        public const string AlertTitleAddPatient = "Add Patient";
        public const string AlertTitleAddingInsurance = "Adding Insurance";
        public const string AlertTitleAddingPatient = "Adding Patient";
        public const string AlertTitleAdultDependent = "Adult Dependent";
        public const string AlertTitleAudioMuted = "Audio Muted";
        public const string AlertTitleAudioUnmuted = "Audio Unmuted";
        public const string AlertTitleBranchLinkMismatch = "Branch Link Mismatch";
        public const string AlertTitleCameraAccessDenied = "Camera Access Denied";
        public const string AlertTitleCameraAndStorageAccessDenied = "Camera And Storage Access Denied";
        public const string AlertTitleCameraMicStorageAccessDenied = "Camera Mic Storage Access Denied";
        public const string AlertTitleCheckActiveVisit = "Check Active Visit";
        public const string AlertTitleCheckForAddress = "Check For Address";
        public const string AlertTitleCheckVersionInfo = "Check Version Info";
        public const string AlertTitleConnectingToVisit = "Connecting To Visit";
        public const string AlertTitleCouponCodeAccepted = "Coupon Code Accepted";
        public const string AlertTitleDependentIneligible = "Dependent Ineligible";
        public const string AlertTitleDirectLoginRequestingAuthorization = "Direct Login Requesting Authorization";
        public const string AlertTitleEmailAddressExisits = "Email Address Exists";
        public const string AlertTitleError = "Error";
        public const string AlertTitleGettingDependentInfo = "Getting Dependent Info";
        public const string AlertTitleGettingInsuranceInfo = "Getting Insurance Info";
        public const string AlertTitleInvalidState = "Invalid State";
        public const string AlertTitleLeaveAppFormat = "Leave {0}?";
        public const string AlertTitleLoginFailed = "Login Failed";
        public const string AlertTitleMicAndCameraAccessDenied = "Mic And Camera Access Denied";
        public const string AlertTitleMicAndStorageAccessDenied = "Mic And Storage Access Denied";
        public const string AlertTitleMicrophoneRequired = "Microphone Required";
        public const string AlertTitleMinorPatient = "Minor Patient";
        public const string AlertTitleMissingInfo = "Missing Info";
        public const string AlertTitleMissingPCP = "Missing PCP";
        public const string AlertTitleMissingSocialHistory = "Missing Social History";
        public const string AlertTitleNoPharmaciesFound = "No Pharmacies Found";
        public const string AlertTitleNothingToFilter = "Nothing To Filter";
        public const string AlertTitleNotificationsDisabled = "Notifications Disabled";
        public const string AlertTitleProviderReady = "Provider Ready";
        public const string AlertTitleProviderUnavailable = "Provider Unavailable";
        public const string AlertTitleRegistrationComplete = "Registration Complete";
        public const string AlertTitleRemovePatient = "Remove Patient";
        public const string AlertTitleRemovingInsurance = "Removing Insurance";
        public const string AlertTitleRetrievingPcp = "Retrieving Pcp";
        public const string AlertTitleRetrievingRegistrationOptions = "Retrieving Registration Options";
        public const string AlertTitleSaveChangesPcpTitle = "Save changes to the primary care physician?";
        public const string AlertTitleSavePcp = "Save Pcp";
        public const string AlertTitleScheduledVisit = "Scheduled Visit";
        public const string AlertTitleSelectAllergyType = "Select Allergy Type";
        public const string AlertTitleStartVideoCall = "Start Video Call";
        public const string AlertTitleStorageAccessDenied = "Storage Access Denied";
        public const string AlertTitleUnableToConnectToVisit = "Unable To Connect To Visit";
        public const string AlertTitleUpdatingInsurance = "Updating Insurance";
        public const string AlertTitleUpdatingPhoneNumber = "Updating Phone Number";
        public const string AlertTitleValidateUserAuthorization = "Validate User Authorization";
        public const string AlertTitleVisitEnded = "Visit Ended";
        public const string AlertTitleVisitUpdated = "Visit Updated";
        public const string AlertTitleYouAreEarly = "You Are Early";
        public const string ButtonAddAllergy = "Add Allergy";
        public const string ButtonAddFamilyMember = "Add Family Member";
        public const string ButtonAddInsurance = "Add Insurance";
        public const string ButtonAddMedication = "Add Medication";
        public const string ButtonBeginVideoOrAudioCall = "Begin {0} Call";
        public const string ButtonCancel = "Cancel";
        public const string ButtonCancelVisit = "Cancel Visit";
        public const string ButtonClose = "Close";
        public const string ButtonConnectSmall = "Connect Small";
        public const string ButtonContinue = "Continue";
        public const string ButtonDismiss = "Dismiss";
        public const string ButtonGoToSettings = "Go To Settings";
        public const string ButtonIAgree = "I Agree";
        public const string ButtonNo = "No";
        public const string ButtonOk = "OK";
        public const string ButtonPendingVideoOrAudioCall = "{0} Call Pending";
        public const string ButtonResendVisitInvite = "Resend Visit Invite";
        public const string ButtonSave = "Save";
        public const string ButtonSendVisitInvite = "Send Visit Invite";
        public const string ButtonUpdateAllergy = "Update Allergy";
        public const string ButtonUpdateInsurance = "Update Insurance";
        public const string ButtonUpdateMedication = "Update Medication";
        public const string ButtonYes = "Yes";
        public const string ErrorBranchLinkMismatch = "Branch link mismatch";
        public const string ErrorMessageInsuranceOptionaPhotosPartiallyAdded = "Add photos of both sides of the card, or none.";
        public const string ErrorMessageInsuranceRequiredPhotosEmpty = "This insurance needs photos of the front and back of the card.";
        public const string ErrorTitleAccountEmpty = "Account Empty";
        public const string ErrorTitleGenderEmpty = "Please select a gender.";
        public const string ErrorTitleInsuranceBackPhotoIsMissing = "Insurance Back Photo Is Missing";
        public const string ErrorTitleInsuranceFrontPhotoIsMissing = "Insurance Front Photo Is Missing";
        public const string ErrorTitleRelationshipEmpty = "Please select the relationship to the subscriber.";
        public const string ErrorTitleRteBenefits = "Rte Benefits";
        public const string ErrorUnknown = "An unknown error occurred.";
        public const string ErrorVisitWizardPcpNotAnswered = "Please answer yes or no.";
        public const string ExamRoomMediaIssueQualityWarning = "Media issue quality warning";
        public const string ExamRoomMediaIssueVideoDisabled = "Media issue video disabled";
        public const string ExamRoomVideoStatusConnectingText = "Video status connecting text";
        public const string GenericFailureCopy = "Something went wrong. Please try again.";
        public const string PlaceHolderBranchLinkLogoutRequiredText = "You are signed in. Please sign out, then open the link again.";
        public const string PlaceHolderBranchLinkLogoutRequiredTitle = "Sign Out Required";
        public const string PlaceHolderDateOfBirth = "Date of birth";
        public const string PlaceHolderLegalFirstName = "Legal first name";
        public const string PlaceHolderLegalLastName = "Legal last name";
        public const string PlaceHolderOptional = "Optional";
        public const string PlaceholderNotAnswered = "Not answered";
        public const string PlaceholderRegistrationLabel = "Registration label";
        public const string ProgressTitleCheckingRteBenefits = "Progress title checking rte benefits";
        public const string TextActiveVisitWithDifferentRequester = "{0} already has an active visit requested by someone else.";
        public const string TextAddPatientPrompt = "Add patient prompt";
        public const string TextAdultDependent = "Adult dependent";
        public const string TextAllergyTypeDrug = "Drug";
        public const string TextAllergyTypeNonDrug = "Non-drug";
        public const string TextAnswerSocialHistory = "Please answer every social history question.";
        public const string TextBHCommunicationError = "BH communication error";
        public const string TextCameraAndStorageVideoOptional = "Camera and storage video optional";
        public const string TextCameraAndStorageVideoRequired = "Camera and storage video required";
        public const string TextCameraMicStorageVideoOptional = "Camera mic storage video optional";
        public const string TextCameraMicStorageVideoRequired = "Camera mic storage video required";
        public const string TextCameraVideoOptional = "Camera video optional";
        public const string TextCameraVideoRequired = "Camera video required";
        public const string TextCareAuthorization = "Care authorization";
        public const string TextCheckActiveVisit = "{0} {1} already has an active visit.";
        public const string TextCheckEmail = "Please check your email. For help call {0}.";
        public const string TextCheckForAddressMessage = "Check for address message";
        public const string TextCopayForVisitFormat = "Your copay for this visit is {0}";
        public const string TextCouponForVisitFormat = "Coupon {0} applied";
        public const string TextCreateAccountDOBErrorMinAge = "You must be at least {0} years old to create an account.";
        public const string TextDependentIneligible = "Dependent ineligible";
        public const string TextDoctorIsReady = "Doctor is ready";
        public const string TextEmailAddressAlreadyExists = "An account with the email address {0} already exists.";
        public const string TextEmailAddressAnotherAccount = "The email address {0} is used by another account.";
        public const string TextFamilyMemberUseMyInfo = "Family member use my info";
        public const string TextFirstAvailableBio = "First available bio";
        public const string TextFirstAvailableProvider = "First available provider";
        public const string TextIdIsRequired = "Id is required";
        public const string TextInsuranceAndPaymentAreIsRequired = "Insurance and payment are is required";
        public const string TextInsuranceCardPhotos = "Insurance card photos";
        public const string TextInsuranceIsRequired = "Insurance is required";
        public const string TextInvalidState = "Visits are only available in these states: {0}";
        public const string TextLab = "Lab";
        public const string TextLeaveAppWarning = "Leave app warning";
        public const string TextLoading = "Loading";
        public const string TextLoadingVisit = "Loading visit";
        public const string TextLoginToConnectToVisit = "Login to connect to visit";
        public const string TextLogoutDueToTimeout = "Logout due to timeout";
        public const string TextMHVisitCanceled = "Visit with {0} was cancelled";
        public const string TextMHVisitProposed = "{0} proposed a visit";
        public const string TextMHVisitRequested = "Visit requested";
        public const string TextMHVisitUnknown = "Visit status unknown";
        public const string TextMedicalSpecialtyFilterFormat = "Specialty: {0}";
        public const string TextMedicationSearchMinimumCharacters = "Please enter at least {0} characters to search.";
        public const string TextMicAndCameraVideoOptional = "Mic and camera video optional";
        public const string TextMicAndCameraVideoRequired = "Mic and camera video required";
        public const string TextMicAndStorageVideoOptional = "Mic and storage video optional";
        public const string TextMicAndStorageVideoRequired = "Mic and storage video required";
        public const string TextMicrophoneRequired = "Microphone required";
        public const string TextMicrophoneVideoOptional = "Microphone video optional";
        public const string TextMicrophoneVideoRequired = "Microphone video required";
        public const string TextMinorPatientConfirmation = "A parent or legal guardian must take part in the visit of a minor.";
        public const string TextModeratorDrop = "Moderator drop";
        public const string TextModeratorDropPatient = "Moderator drop patient";
        public const string TextModeratorMute = "Moderator mute";
        public const string TextModeratorUnmute = "Moderator unmute";
        public const string TextNextAvailable = "Next available";
        public const string TextNextPatient = "Next patient";
        public const string TextNoMedicalSpecialities = "No medical specialities";
        public const string TextNoPharmaciesFound = "No pharmacies match your search.";
        public const string TextNoPharmacy = "No pharmacy";
        public const string TextOnePatientInFront = "One patient in front";
        public const string TextOrder = "Order";
        public const string TextParticipantJoinedFormat = "{0} joined the visit";
        public const string TextPatientRelationshipToFamilyMember = "Patient relationship to family member";
        public const string TextPaymentAccepted = "Payment accepted";
        public const string TextPaymentMethodIsRequired = "Payment method is required";
        public const string TextPleaseLoginToRequestNewVisit = "Please login to request new visit";
        public const string TextPleaseLoginToViewMsgs = "Please login to view msgs";
        public const string TextPleaseWait = "Please wait...";
        public const string TextProviderUnavailable = "Provider unavailable";
        public const string TextRadiology = "Radiology";
        public const string TextRegisterToConnectToVisit = "Register to connect to visit";
        public const string TextRegistrationComplete = "Registration complete";
        public const string TextRegistrationCompleteStartLink = "Registration complete start link";
        public const string TextRegistrationHelp = "Registration help";
        public const string TextRemovePatient = "Remove {0} from your account?";
        public const string TextResult = "Result";
        public const string TextScheduledVisitConnectPeriod = "{0} {1} has a scheduled visit that can be joined now.";
        public const string TextScheduledVisitTooEarlyFormat = "The scheduled visit for {0} on {1} at {2} can be joined {3} minutes before it starts.";
        public const string TextScheduledVisitWarningPeriod = "{0} {1} has a scheduled visit starting soon.";
        public const string TextSearchPharmacyFilterByMailOrder = "Mail order";
        public const string TextSearchPharmacyFilterByRetail = "Retail";
        public const string TextSearchPharmacySearchByError = "Please choose how to search.";
        public const string TextSearchPharmacyTypeCityState = "City and state";
        public const string TextSearchPharmacyTypeLocation = "Near my location";
        public const string TextSearchPharmacyTypeZip = "ZIP code";
        public const string TextSelectAccount = "Select account";
        public const string TextSelectGender = "Select gender";
        public const string TextSelectPCP = "Select PCP";
        public const string TextSelectRelationship = "Select relationship";
        public const string TextSelectState = "Select state";
        public const string TextSelf = "Self";
        public const string TextServiceLineHint = "Tap to select a service";
        public const string TextServiceLineUnavailable = "Service line unavailable";
        public const string TextStatusBHPhoneVisitLocked = "Phone visit with {0} is scheduled";
        public const string TextStatusBHVideoVisitLocked = "Video visit with {0} is scheduled";
        public const string TextStorageRequiredToAccessFiles = "Storage required to access files";
        public const string TextStorageVideoOptional = "Storage video optional";
        public const string TextStorageVideoRequired = "Storage video required";
        public const string TextTapToSelectProvider = "Tap to select provider";
        public const string TextThanksForUsingFormat = "Thank you for using {0}.";
        public const string TextUpdateInsurance = "Update Insurance";
        public const string TextUpdateMedicalProfile = "Please update the medical profile of {0} {1}.";
        public const string TextUpdateMedicalProfileWithPcp = "Please update the medical profile and primary care physician of {0} {1}.";
        public const string TextVideoRequiredResourcesDeniedContinueWithPhoneVisit = "Video required resources denied continue with phone visit";
        public const string TextVideoStatusConnected = "Video status connected";
        public const string TextVideoStatusConnectionFailed = "Video status connection failed";
        public const string TextVideoStatusDisconnected = "Video status disconnected";
        public const string TextVideoStatusInitializing = "Video status initializing";
        public const string TextVideoStatusNetwork = "Video status network";
        public const string TextVideoStatusReconnecting = "Video status reconnecting";
        public const string TextVisitFeeAfterCoupon = "Visit fee after coupon: {0}";
        public const string TextVisitUpdated = "Visit updated";
        public const string TextWaitingForDoctormFormat = "Waiting for {0}";
        public const string TextXPatientsInFrontFormat = "{0} patients ahead of you";
        public const string TitleAddPatientDemographicsInfoSection = "Contact information";
        public const string TitleAddPatientDemographicsPatientSection = "About the patient";
        public const string TitleBehavioralHealthVisit = "Behavioral Health Visit";
        public const string TitleCareAuthorization = "Care Authorization";
        public const string TitleChangeVisitPhoneNumber = "Change Visit Phone Number";
        public const string TitleCompanyName = "ZenraTia";
        public const string TitleDorvoraHealthServices = "Dorvora Health Services";
        public const string TitleEmailAddressHint = "E-mail address";
        public const string TitleGender = "Gender";
        public const string TitleIdIsRequired = "Id Is Required";
        public const string TitleIncompleteInsurance = "Incomplete Insurance";
        public const string TitleInsurancePhotoBackSide = "Insurance Photo Back Side";
        public const string TitleInsurancePhotoFrontSide = "Insurance Photo Front Side";
        public const string TitleLogoutDueToTimeout = "Logout Due To Timeout";
        public const string TitlePCP = "Primary Care Physician";
        public const string TitlePCPChild = "Primary Care Physician";
        public const string TitlePcpFax = "Fax: ";
        public const string TitlePcpPhone = "Phone: ";
        public const string TitlePhoneContainerForPhoneVisit = "Which number should the provider call?";
        public const string TitlePhoneContainerForVideoVisit = "Phone number in case the video connection drops";
        public const string TitleProvider = "Provider";
        public const string TitleProviderBio = "Provider Bio";
        public const string TitleRelationshipToPatient = "Relationship to you";
        public const string TitleRequestingVisitReschedule = "Requesting Visit Reschedule";
        public const string TitleSubscriberId = "Subscriber Id";
        public const string TitleUpdateMedicalProfile = "Update Medical Profile";
        public const string TitleVisitWizardPcpDisclaimer = "Your primary care physician receives only the visit summary.";
        public const string TitleVisitWizardSendCcrToPcp = "Send the visit summary to your primary care physician?";
        public const string ToggleUseMySubscriberId = "Use my subscriber id";

        static Dictionary<string, string> _names;

        // The key name whose text is the given value, or null.
        public static string NameOf(string text)
        {
            if (_names == null)
            {
                var names = new Dictionary<string, string>();
                foreach (FieldInfo f in typeof(Localize).GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.IsLiteral))
                {
                    string value = (string)f.GetRawConstantValue();
                    if (!names.ContainsKey(value)) names[value] = f.Name;
                }
                _names = names;
            }
            string name;
            return text != null && _names.TryGetValue(text, out name) ? name : null;
        }

        public static string ResourceName(string keyName)
        {
            return Regex.Replace(keyName, "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", "_").ToLowerInvariant();
        }
    }

    public static class LocalizationExtensions
    {
        public static string t(this string key, Context context)
        {
            string name = Localize.NameOf(key);
            if (name == null || context == null)
            {
                return key;
            }
            try
            {
                foreach (string resName in new[] { name, Localize.ResourceName(name) })
                {
                    int id = context.Resources.GetIdentifier(resName, "string", context.PackageName);
                    if (id != 0)
                    {
                        return context.Resources.GetString(id);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Logger.Instance.Warn("Localize: no text for {0}: {1}", name, ex.Message);
            }
            return key;
        }
    }
}
