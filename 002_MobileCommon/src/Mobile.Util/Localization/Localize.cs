/*
 * Supplies every user-facing English text as a public string constant and lets code swap that text
 * for an Android string resource at display time. A caller passes the constant itself to t. NameOf
 * maps the text back to its field name by reflection, and ResourceName derives a lowercase
 * underscored variant. t then returns the first app string resource found under either name, else
 * the English text unchanged. The text-to-name table is built once on first use and kept for the
 * process. Because lookup goes from text to name, two constants sharing a text share one resource,
 * and text altered before t is called is never translated.
 */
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
        /// <summary>
        /// The field name, not its prefix or its text, decides which resource is looked up.
        /// Renaming a field changes its resource names, while editing a text leaves the lookup
        /// unchanged as long as the text stays unique among these constants.
        /// </summary>
        public const string AlertDescriptionCancelOnDemandVisit = "Do you want to cancel your visit request?";
        public const string AlertDescriptionLeaveScheduledVisit = "Do you want to leave the scheduled visit? You can come back before it ends.";
        public const string AlertLaunchThirdPartyLoginPageFailure = "The sign-in page could not be opened. Please try again.";
        public const string AlertMessageNotificationsDisabledPhoneVisit = "Notifications are turned off. Turn them on in Settings so that you know when the provider calls.";
        public const string AlertMessageNotificationsDisabledVideoVisit = "Notifications are turned off. Turn them on in Settings so that you know when the provider is ready.";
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
        /// <summary>
        /// Looked up under the name exactly as spelled, AlertTitleEmailAddressExisits or
        /// alert_title_email_address_exisits; a resource named after the text's own spelling would
        /// not be found.
        /// </summary>
        public const string AlertTitleEmailAddressExisits = "Email Address Exists";
        public const string AlertTitleError = "Error";
        public const string AlertTitleGettingDependentInfo = "Getting Dependent Info";
        public const string AlertTitleGettingInsuranceInfo = "Getting Insurance Info";
        public const string AlertTitleInvalidState = "Invalid State";
        /// <summary>
        /// Holds the placeholder {0}. Call t on this constant before filling it in, since a
        /// filled-in text is not a key and comes back unchanged.
        /// </summary>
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
        /// <summary>
        /// ButtonBeginVideoOrAudioCall and ButtonPendingVideoOrAudioCall carry one {0} each. If the
        /// text t returns is passed to string.Format, a resource that drops the placeholder loses
        /// the inserted word, and one using an index past the arguments throws FormatException.
        /// </summary>
        public const string ButtonBeginVideoOrAudioCall = "Begin {0} Call";
        public const string ButtonCancel = "Cancel";
        public const string ButtonCancelVisit = "Cancel Visit";
        public const string ButtonClose = "Close";
        public const string ButtonConnectSmall = "Connect";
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
        /// <summary>
        /// Same text as TextUpdateInsurance. NameOf keeps only one field name per text, whichever
        /// reflection lists first, and GetFields promises no order. Both keys therefore resolve to
        /// one resource, which may be named after either field.
        /// </summary>
        public const string ButtonUpdateInsurance = "Update Insurance";
        public const string ButtonUpdateMedication = "Update Medication";
        public const string ButtonYes = "Yes";
        public const string ErrorBranchLinkMismatch = "This link is for another server. Please sign out and open the link again.";
        public const string ErrorMessageInsuranceOptionaPhotosPartiallyAdded = "Add photos of both sides of the card, or none.";
        public const string ErrorMessageInsuranceRequiredPhotosEmpty = "This insurance needs photos of the front and back of the card.";
        public const string ErrorTitleAccountEmpty = "Account Empty";
        public const string ErrorTitleGenderEmpty = "Please select a gender.";
        public const string ErrorTitleInsuranceBackPhotoIsMissing = "Insurance Back Photo Is Missing";
        public const string ErrorTitleInsuranceFrontPhotoIsMissing = "Insurance Front Photo Is Missing";
        public const string ErrorTitleRelationshipEmpty = "Please select the relationship to the subscriber.";
        public const string ErrorTitleRteBenefits = "Insurance Benefits";
        public const string ErrorUnknown = "An unknown error occurred.";
        public const string ErrorVisitWizardPcpNotAnswered = "Please answer yes or no.";
        public const string ExamRoomMediaIssueQualityWarning = "Poor connection";
        public const string ExamRoomMediaIssueVideoDisabled = "Video paused: the connection is too weak";
        public const string ExamRoomVideoStatusConnectingText = "Connecting to the visit...";
        public const string GenericFailureCopy = "Something went wrong. Please try again.";
        public const string PlaceHolderBranchLinkLogoutRequiredText = "You are signed in. Please sign out, then open the link again.";
        public const string PlaceHolderBranchLinkLogoutRequiredTitle = "Sign Out Required";
        public const string PlaceHolderDateOfBirth = "Date of birth";
        public const string PlaceHolderLegalFirstName = "Legal first name";
        public const string PlaceHolderLegalLastName = "Legal last name";
        public const string PlaceHolderOptional = "Optional";
        public const string PlaceholderNotAnswered = "Not answered";
        public const string PlaceholderRegistrationLabel = "Registration code";
        public const string ProgressTitleCheckingRteBenefits = "Checking your benefits";
        public const string TextActiveVisitWithDifferentRequester = "{0} already has an active visit requested by someone else.";
        public const string TextAddPatientPrompt = "There is no patient on your account yet. Would you like to add one?";
        /// <summary>
        /// Three placeholders, with {2} used twice, so one value fills both spots. Formatted with a
        /// first name, a last name and "her", it ends "please ask her to request the visit from her
        /// own account."
        /// </summary>
        public const string TextAdultDependent = "{0} {1} is an adult dependent: please ask {2} to request the visit from {2} own account.";
        public const string TextAllergyTypeDrug = "Drug";
        public const string TextAllergyTypeNonDrug = "Non-drug";
        public const string TextAnswerSocialHistory = "Please answer every social history question.";
        public const string TextBHCommunicationError = "We could not reach behavioral health services. Please try again later.";
        public const string TextCameraAndStorageVideoOptional = "Access to the camera and storage is off. Turn it on in Settings for video, or continue with a phone visit.";
        public const string TextCameraAndStorageVideoRequired = "This visit needs access to the camera and storage. Turn it on in Settings.";
        public const string TextCameraMicStorageVideoOptional = "Access to the camera, microphone and storage is off. Turn it on in Settings for video, or continue with a phone visit.";
        public const string TextCameraMicStorageVideoRequired = "This visit needs access to the camera, microphone and storage. Turn it on in Settings.";
        public const string TextCameraVideoOptional = "Access to the camera is off. Turn it on in Settings for video, or continue with a phone visit.";
        public const string TextCameraVideoRequired = "This visit needs access to the camera. Turn it on in Settings.";
        public const string TextCareAuthorization = "I am the parent or legal guardian of this patient and I authorize their care.";
        /// <summary>
        /// The {0} {1} pair here and in the similar keys below takes two values in that order;
        /// formatted with "A" and "B", this reads "A B already has an active visit."
        /// </summary>
        public const string TextCheckActiveVisit = "{0} {1} already has an active visit.";
        public const string TextCheckEmail = "Please check your email. For help call {0}.";
        public const string TextCheckForAddressMessage = "Please add the patient's address before you request a visit.";
        /// <summary>
        /// TextCopayForVisitFormat, TextCouponForVisitFormat and TextVisitFeeAfterCoupon each take
        /// one {0}; formatted with "$10.00", the first reads "Your copay for this visit is $10.00".
        /// </summary>
        public const string TextCopayForVisitFormat = "Your copay for this visit is {0}";
        public const string TextCouponForVisitFormat = "Coupon {0} applied";
        /// <summary>
        /// Formatted with 18, this reads "You must be at least 18 years old to create an account."
        /// </summary>
        public const string TextCreateAccountDOBErrorMinAge = "You must be at least {0} years old to create an account.";
        public const string TextDependentIneligible = "{0} {1} is not eligible for visits on your plan.";
        public const string TextDoctorIsReady = "Your provider is ready.";
        public const string TextEmailAddressAlreadyExists = "An account with the email address {0} already exists.";
        public const string TextEmailAddressAnotherAccount = "The email address {0} is used by another account.";
        public const string TextFamilyMemberUseMyInfo = "Use my contact information";
        public const string TextFirstAvailableBio = "You will see the first available provider.";
        public const string TextFirstAvailableProvider = "the first available provider";
        public const string TextIdIsRequired = "Your insurance needs a subscriber id. Continue without it?";
        public const string TextInsuranceAndPaymentAreIsRequired = "Please choose insurance and a payment method.";
        public const string TextInsuranceCardPhotos = "Insurance card photos";
        public const string TextInsuranceIsRequired = "Please choose insurance.";
        /// <summary>
        /// {0} is a single slot, so a list of states must be joined into one string first. For
        /// example, "TX, OK" gives "Visits are only available in these states: TX, OK".
        /// </summary>
        public const string TextInvalidState = "Visits are only available in these states: {0}";
        public const string TextLab = "Lab";
        public const string TextLeaveAppWarning = "This opens a page outside the app. Your visit continues.";
        public const string TextLoading = "Loading";
        public const string TextLoadingVisit = "Loading visit";
        public const string TextLoginToConnectToVisit = "Please sign in to connect to your visit.";
        public const string TextLogoutDueToTimeout = "You were signed out because the app was inactive.";
        /// <summary>
        /// TextMHVisitCanceled and TextMHVisitProposed put {0} at different positions. A
        /// translation may move the placeholder, since formatting goes by index, not position.
        /// </summary>
        public const string TextMHVisitCanceled = "Visit with {0} was cancelled";
        public const string TextMHVisitProposed = "{0} proposed a visit";
        public const string TextMHVisitRequested = "Visit requested";
        public const string TextMHVisitUnknown = "Visit status unknown";
        public const string TextMedicalSpecialtyFilterFormat = "Specialty: {0}";
        public const string TextMedicationSearchMinimumCharacters = "Please enter at least {0} characters to search.";
        public const string TextMicAndCameraVideoOptional = "Access to the microphone and camera is off. Turn it on in Settings for video, or continue with a phone visit.";
        public const string TextMicAndCameraVideoRequired = "This visit needs access to the microphone and camera. Turn it on in Settings.";
        public const string TextMicAndStorageVideoOptional = "Access to the microphone and storage is off. Turn it on in Settings for video, or continue with a phone visit.";
        public const string TextMicAndStorageVideoRequired = "This visit needs access to the microphone and storage. Turn it on in Settings.";
        public const string TextMicrophoneRequired = "The visit needs access to the microphone.";
        public const string TextMicrophoneVideoOptional = "Access to the microphone is off. Turn it on in Settings for video, or continue with a phone visit.";
        public const string TextMicrophoneVideoRequired = "This visit needs access to the microphone. Turn it on in Settings.";
        public const string TextMinorPatientConfirmation = "A parent or legal guardian must take part in the visit of a minor.";
        public const string TextModeratorDrop = "The provider ended your connection to the visit.";
        public const string TextModeratorDropPatient = "The provider removed the patient from the visit.";
        public const string TextModeratorMute = "The provider muted your microphone.";
        public const string TextModeratorUnmute = "The provider unmuted your microphone.";
        public const string TextNextAvailable = "Next available";
        public const string TextNextPatient = "You are next";
        public const string TextNoMedicalSpecialities = "There are no medical specialties to filter by.";
        public const string TextNoPharmaciesFound = "No pharmacies match your search.";
        public const string TextNoPharmacy = "No pharmacy selected";
        /// <summary>
        /// Has no placeholder: a count of one has its own key, while TextXPatientsInFrontFormat
        /// takes the number, so 4 gives "4 patients ahead of you".
        /// </summary>
        public const string TextOnePatientInFront = "1 patient ahead of you";
        public const string TextOrder = "Order";
        public const string TextParticipantJoinedFormat = "{0} joined the visit";
        public const string TextPatientRelationshipToFamilyMember = "The patient is my spouse";
        public const string TextPaymentAccepted = "Payment accepted";
        public const string TextPaymentMethodIsRequired = "Please choose a payment method.";
        public const string TextPleaseLoginToRequestNewVisit = "Please sign in to request a new visit.";
        public const string TextPleaseLoginToViewMsgs = "Please sign in to view your messages.";
        public const string TextPleaseWait = "Please wait...";
        public const string TextProviderUnavailable = "Your provider is not licensed in the patient's state. Please reschedule the visit.";
        public const string TextRadiology = "Radiology";
        public const string TextRegisterToConnectToVisit = "Create your account to connect to your scheduled visit.";
        public const string TextRegistrationComplete = "Registration complete. Welcome!";
        public const string TextRegistrationCompleteStartLink = "Registration complete. You will now be connected to your scheduled visit.";
        public const string TextRegistrationHelp = "Enter your details as they appear on your insurance card.";
        public const string TextRemovePatient = "Remove {0} from your account?";
        public const string TextResult = "Result";
        public const string TextScheduledVisitConnectPeriod = "{0} {1} has a scheduled visit that can be joined now.";
        /// <summary>
        /// Four placeholders filled in order. Formatted with p, d, t and 10, this reads "The
        /// scheduled visit for p on d at t can be joined 10 minutes before it starts."
        /// </summary>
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
        public const string TextServiceLineUnavailable = "currently unavailable";
        public const string TextStatusBHPhoneVisitLocked = "Phone visit with {0} is scheduled";
        public const string TextStatusBHVideoVisitLocked = "Video visit with {0} is scheduled";
        public const string TextStorageRequiredToAccessFiles = "Allow access to storage to open this file.";
        public const string TextStorageVideoOptional = "Access to storage is off. Turn it on in Settings for video, or continue with a phone visit.";
        public const string TextStorageVideoRequired = "This visit needs access to storage. Turn it on in Settings.";
        public const string TextTapToSelectProvider = "Tap to select provider";
        public const string TextThanksForUsingFormat = "Thank you for using {0}.";
        /// <summary>
        /// Shares its text with ButtonUpdateInsurance, so t gives both the same resource.
        /// </summary>
        public const string TextUpdateInsurance = "Update Insurance";
        public const string TextUpdateMedicalProfile = "Please update the medical profile of {0} {1}.";
        public const string TextUpdateMedicalProfileWithPcp = "Please update the medical profile and primary care physician of {0} {1}.";
        public const string TextVideoRequiredResourcesDeniedContinueWithPhoneVisit = "You can continue with a phone visit instead.";
        public const string TextVideoStatusConnected = "Connected";
        public const string TextVideoStatusConnectionFailed = "The video connection failed.";
        public const string TextVideoStatusDisconnected = "Disconnected";
        public const string TextVideoStatusInitializing = "Starting video...";
        public const string TextVideoStatusNetwork = "Network problem: trying to reconnect";
        public const string TextVideoStatusReconnecting = "Reconnecting...";
        public const string TextVisitFeeAfterCoupon = "Visit fee after coupon: {0}";
        public const string TextVisitUpdated = "Your visit was updated. You can connect to it when it is time.";
        /// <summary>
        /// Looked up under the name as spelled here, TextWaitingForDoctormFormat or
        /// text_waiting_for_doctorm_format.
        /// </summary>
        public const string TextWaitingForDoctormFormat = "Waiting for {0}";
        public const string TextXPatientsInFrontFormat = "{0} patients ahead of you";
        public const string TitleAddPatientDemographicsInfoSection = "Contact information";
        public const string TitleAddPatientDemographicsPatientSection = "About the patient";
        public const string TitleBehavioralHealthVisit = "Behavioral Health Visit";
        public const string TitleCareAuthorization = "Care Authorization";
        public const string TitleChangeVisitPhoneNumber = "Change Visit Phone Number";
        /// <summary>
        /// Like every key, ResourceName turns this into title_company_name, so an app resource of
        /// that name replaces the text.
        /// </summary>
        public const string TitleCompanyName = "ZenraTia";
        public const string TitleDorvoraHealthServices = "Dorvora Health Services";
        public const string TitleEmailAddressHint = "E-mail address";
        public const string TitleGender = "Gender";
        public const string TitleIdIsRequired = "Id Is Required";
        public const string TitleIncompleteInsurance = "Incomplete Insurance";
        public const string TitleInsurancePhotoBackSide = "Insurance Photo Back Side";
        public const string TitleInsurancePhotoFrontSide = "Insurance Photo Front Side";
        public const string TitleLogoutDueToTimeout = "Logout Due To Timeout";
        /// <summary>
        /// TitlePCP and TitlePCPChild share one text, so NameOf maps it to just one of the two
        /// names; resources named title_pcp and title_pcp_child can't both apply.
        /// </summary>
        public const string TitlePCP = "Primary Care Physician";
        public const string TitlePCPChild = "Primary Care Physician";
        /// <summary>
        /// Both values end in a space, and NameOf matches exactly, so a trimmed "Fax:" is not a key
        /// and is returned untranslated.
        /// </summary>
        public const string TitlePcpFax = "Fax: ";
        public const string TitlePcpPhone = "Phone: ";
        public const string TitlePhoneContainerForPhoneVisit = "Which number should the provider call?";
        public const string TitlePhoneContainerForVideoVisit = "Phone number in case the video connection drops";
        public const string TitleProvider = "Provider";
        public const string TitleProviderBio = "Provider Bio";
        public const string TitleRelationshipToPatient = "Relationship to you";
        public const string TitleRequestingVisitReschedule = "Requesting a New Time";
        public const string TitleSubscriberId = "Subscriber Id";
        public const string TitleUpdateMedicalProfile = "Update Medical Profile";
        public const string TitleVisitWizardPcpDisclaimer = "Your primary care physician receives only the visit summary.";
        public const string TitleVisitWizardSendCcrToPcp = "Send the visit summary to your primary care physician?";
        public const string ToggleUseMySubscriberId = "Use my subscriber id";

        /// <summary>
        /// Maps each constant's text to a field name. It is null until the first NameOf call builds
        /// it, then reused for the life of the process.
        /// </summary>
        static Dictionary<string, string> _names;

        // The key name whose text is the given value, or null.
        public static string NameOf(string text)
        {
            // Built lazily on the first call, so reflection runs once and later calls are a
            // dictionary lookup.
            if (_names == null)
            {
                var names = new Dictionary<string, string>();
                // IsLiteral keeps only const fields, and BindingFlags.Public leaves out the
                // private cache field, so every value read below is one of the strings above.
                foreach (FieldInfo f in typeof(Localize).GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.IsLiteral))
                {
                    string value = (string)f.GetRawConstantValue();
                    // On duplicate texts the first field seen wins and later ones are skipped
                    // instead of throwing. Reflection's field order is not guaranteed, so which
                    // name wins is not fixed.
                    if (!names.ContainsKey(value)) names[value] = f.Name;
                }
                _names = names;
            }
            string name;
            // A null text returns null without reaching TryGetValue, which throws on a null key.
            // Any text not equal to a constant, such as a formatted one, also returns null.
            return text != null && _names.TryGetValue(text, out name) ? name : null;
        }

        /// <summary>
        /// Converts a PascalCase field name into lowercase words joined by underscores, the second
        /// resource name t tries. keyName must not be null, since Regex.Replace throws on null
        /// input.
        /// </summary>
        public static string ResourceName(string keyName)
        {
            // An underscore goes before an uppercase letter that follows a lowercase letter or
            // digit. One also goes between two uppercase letters when the second starts a
            // lowercase word. So AlertTitleError gives alert_title_error, TitlePCPChild gives
            // title_pcp_child, and TextMHVisitCanceled gives text_mh_visit_canceled.
            return Regex.Replace(keyName, "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", "_").ToLowerInvariant();
        }
    }

    public static class LocalizationExtensions
    {
        /// <summary>
        /// Call on one of the constants above. It returns the app's string resource for that key if
        /// one exists, otherwise the same English text.
        /// </summary>
        public static string t(this string key, Context context)
        {
            string name = Localize.NameOf(key);
            // A text that is not a constant, or a missing Context to read resources from, leaves
            // the text as it is.
            if (name == null || context == null)
            {
                return key;
            }
            try
            {
                // The exact field name is tried before the underscored form, so a resource named
                // AlertTitleError wins over alert_title_error when both exist.
                foreach (string resName in new[] { name, Localize.ResourceName(name) })
                {
                    int id = context.Resources.GetIdentifier(resName, "string", context.PackageName);
                    // GetIdentifier returns 0 when the package has no string resource of that
                    // name, so the loop moves on to the next candidate.
                    if (id != 0)
                    {
                        return context.Resources.GetString(id);
                    }
                }
            }
            catch (Exception ex)
            {
                // A resource failure is logged and the English text returned, so display code
                // never sees the exception.
                Logging.Logger.Instance.Warn("Localize: no text for {0}: {1}", name, ex.Message);
            }
            return key;
        }
    }
}
