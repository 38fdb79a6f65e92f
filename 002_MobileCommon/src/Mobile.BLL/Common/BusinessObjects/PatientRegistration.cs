/*
 * Holds the state of adding a patient to the signed-in account across the registration screens,
 * through one shared instance. GetRegistrationOptions loads the server's options (relationships,
 * eligibility types, configurable fields) and resets anything collected before. The screens then
 * store demographics and eligibility through the Update methods. AddPatient sends everything with
 * the user's credentials and copies the new patient data onto User. _registeringMyself decides
 * whether a relationship is sent, whether the patient counts as adult, and which date-of-birth
 * rule applies. The validation methods return text ready for display, or null when the value is
 * acceptable. A validation key is shown as a string resource's text when the app has one.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Mobile.BLL.Common.Validation;
using Mobile.DOL.Common;
using Mobile.SAL.Common;
using Mobile.SAL.Common.DataTransferObjects.Response;
using Mobile.SAL.Common.ServiceAccess;
using Mobile.Util.Common.Logging;
using Mobile.Util.Common.Validation;

namespace Mobile.BLL.Common.BusinessObjects
{
    // Adding a patient (myself or a dependent) to the signed-in account: options, demographics, eligibility.
    public class PatientRegistration
    {
        /// <summary>
        /// Tells the eligibility screen what to do. Each case is chosen in ShowEligibilityScreen.
        /// </summary>
        public enum EligibilityScreenOption { display, hideEligibility, noDisplay }

        public const int ADULT_AGE = 18;

        /// <summary>
        /// Created once and shared, so every registration screen sees the same collected data.
        /// </summary>
        private static readonly PatientRegistration _instance = new PatientRegistration();
        public static PatientRegistration Instance { get { return _instance; } }

        public bool _registeringMyself;
        public RegistrationOptionsResponse _regOptions;

        private CreateRegistrationDemographics _demographics;
        private long? _relationshipId;
        private CreateRegistrationEligibility _eligibility;
        private bool _careAuthorizationAccepted;

        public async Task<RegistrationOptionsResponse> GetRegistrationOptions()
        {
            try
            {
                User user = User.Instance;
                var response = await new PatientDetailService(user.UserName, user.Password).GetRegistrationOptions();
                if (response.Successful)
                {
                    // Only a successful load replaces the options and clears the earlier answers.
                    // A failed load keeps the previous state.
                    _regOptions = response;
                    _demographics = null;
                    _relationshipId = null;
                    _eligibility = null;
                    _careAuthorizationAccepted = false;
                }
                return response;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "PatientRegistration.GetRegistrationOptions failed");
                // Exceptions are turned into an unsuccessful response, so callers only need to
                // check Successful.
                return new RegistrationOptionsResponse { Successful = false };
            }
        }

        public List<RegistrationRelationship> GetRelationships()
        {
            return _regOptions?.Relationships ?? new List<RegistrationRelationship>();
        }

        public long? GetSelectedRelationshipId(int index)
        {
            var relationships = GetRelationships();
            // There is no relationship when registering oneself, or when the index is outside the
            // list, for example -1 for no selection.
            if (_registeringMyself || index < 0 || index >= relationships.Count)
            {
                return null;
            }
            // Relationship ids come as strings. A value that does not parse as a number gives null
            // instead of failing.
            return long.TryParse(relationships[index].Id, out long id) ? id : (long?)null;
        }

        public void UpdateDemographicData(CreateRegistrationDemographics demographics, long? relationshipId)
        {
            _demographics = demographics;
            _relationshipId = relationshipId;
        }

        public void UpdateEligibilityData(CreateRegistrationEligibility eligibility, bool careAuthorizationAccepted)
        {
            _eligibility = eligibility;
            _careAuthorizationAccepted = careAuthorizationAccepted;
        }

        public bool IsAdult()
        {
            // Someone born exactly 18 years before today counts as an adult, and someone born one
            // day later does not. Without demographics, only self-registration counts as adult.
            return _registeringMyself || (_demographics != null && _demographics.DateOfBirth <= DateTime.Today.AddYears(-ADULT_AGE));
        }

        // No eligibility types: nothing to ask, the patient is added right away. Covered as a dependent of the
        // user only: the choice is made silently and only the rest of the screen shows.
        public EligibilityScreenOption ShowEligibilityScreen()
        {
            var types = _regOptions?.Eligibility?.Types;
            if (types == null || types.Count == 0)
            {
                return EligibilityScreenOption.noDisplay;
            }
            // TrueForAll runs on a non-empty list here. Only when every type is the
            // dependent-of-self code is the choice hidden. One other type is enough to show the
            // full screen.
            return types.TrueForAll(t => t.Code == "unlisteddependentofself") ? EligibilityScreenOption.hideEligibility : EligibilityScreenOption.display;
        }

        public async Task<AddPatientResponse> AddPatient()
        {
            try
            {
                User user = User.Instance;
                // The relationship is left out when registering oneself, whatever was stored with
                // the demographics.
                var response = await new PatientDetailService(user.UserName, user.Password)
                    .AddPatient(_demographics, _registeringMyself ? null : _relationshipId, _eligibility, _careAuthorizationAccepted, _registeringMyself);
                if (response.Successful)
                {
                    if (_registeringMyself)
                    {
                        // Registering oneself gives the account its own patient id. The response
                        // property name is used as it is spelled.
                        user.PatientIdEncrypted = response.PatientIdEncryped;
                    }
                    if (response.Patients != null)
                    {
                        // The account's patient list is replaced only when the response carries
                        // one.
                        user.Patients = response.Patients;
                    }
                }
                return response;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "PatientRegistration.AddPatient failed");
                return new AddPatientResponse { Successful = false };
            }
        }

        public string GetDynamicLabel(RegistrationConfigurableField field, string optionalText)
        {
            // Required fields, or an empty suffix, keep the plain label. Otherwise "Phone" with
            // "(optional)" becomes "Phone (optional)".
            return field.IsRequired || string.IsNullOrEmpty(optionalText) ? field.Label : field.Label + " " + optionalText;
        }

        #region Validation (each returns the error text to show, or null)

        public string ValidateFirstName(string name)
        {
            return ErrorText(Registration.ValidateSelfFirstName(name));
        }

        public string ValidateLastName(string name)
        {
            return ErrorText(Registration.ValidateSelfLastName(name));
        }

        public string ValidateMiddleName(string name)
        {
            // A middle name the server marks as required must be present before its format is
            // checked.
            var field = ConfigurableField("middleName");
            if (field != null && field.IsRequired && string.IsNullOrWhiteSpace(name))
            {
                return RequiredText(field);
            }
            return ErrorText(Registration.ValidateSelfMiddleName(name));
        }

        public string ValidateDOB(string date, int minimumAge = 0)
        {
            // The format check runs first. The date is parsed only after it reports no errors.
            var vc = Registration.ValidateDob(date);
            if (!vc.HasErrors())
            {
                // DateTime.Parse uses the current culture to read the date.
                DateTime dob = DateTime.Parse(date);
                if (dob.Date > DateTime.Today)
                {
                    // A date after today is an error for anyone.
                    vc.Add(ValidationMessageType.ERROR, "validation_reg_dependent_dob_invalid");
                }
                else if (_registeringMyself && minimumAge > 0 && dob > DateTime.Today.AddYears(-minimumAge))
                {
                    // only someone registering themselves must be old enough to do so
                    vc.Add(ValidationMessageType.ERROR, "validation_reg_dob_invalid");
                }
            }
            return ErrorText(vc);
        }

        public string ValidateEmail(string email)
        {
            return ErrorText(CommonFieldValidator.ValidateEmailAddress(email, _registeringMyself));
        }

        public string ValidateSubscriberId(string subscriberId)
        {
            return ErrorText(Registration.ValidateMemberOrSubscriberId(subscriberId));
        }

        public string ValidateAccountCode(string code)
        {
            return ErrorText(Registration.ValidateCode(code));
        }

        public string ValidateCareAuthorization(bool accepted)
        {
            return accepted ? null : ResourceText("validation_care_authorization_required", "Please accept the care authorization.");
        }

        public string ValidateInsuranceName(string name)
        {
            return string.IsNullOrWhiteSpace(name) ? ResourceText("validation_insurance_name_empty", "Enter the insurance name.") : null;
        }

        public string ValidateGroupNumber(string groupNumber)
        {
            return string.IsNullOrWhiteSpace(groupNumber) ? ResourceText("validation_insurance_group_number_empty", "Enter the group number.") : null;
        }

        public string ValidateOptionalField(string code, string value)
        {
            var field = ConfigurableField(code);
            bool empty = string.IsNullOrWhiteSpace(value);
            if (empty)
            {
                // An empty value is an error only for a field the server marks as required.
                // Unknown codes and optional fields accept it.
                return field != null && field.IsRequired ? RequiredText(field) : null;
            }
            // Non-empty values get a format check for the codes with one. Any other code accepts
            // any text.
            switch (code)
            {
                case "phoneNumber":
                    return ErrorText(CommonFieldValidator.ValidatePhoneNumber(value, false));
                case "zip":
                    return ErrorText(CommonFieldValidator.ValidatePostalCode(value, false));
                case "middleName":
                    return ErrorText(Registration.ValidateSelfMiddleName(value));
                default:
                    return null;
            }
        }

        private RegistrationConfigurableField ConfigurableField(string code)
        {
            return _regOptions?.ConfigurableFields?.Find(f => f.Code == code);
        }

        private static string RequiredText(RegistrationConfigurableField field)
        {
            return ResourceText("validation_required_field", (field.Label ?? field.Code) + " is required.");
        }

        private static string ErrorText(ValidationContainer vc)
        {
            if (vc == null || !vc.HasErrors())
            {
                return null;
            }
            var messages = vc.GetErrorMessages();
            // Only the first error message is shown. Its key is looked up as a string resource.
            // With no fallback, the key itself is shown if no resource matches.
            return messages == null || messages.Count == 0 ? null : ResourceText(messages[0].Message);
        }

        // A validation key is the name of a string resource; show its text when the app has one.
        private static string ResourceText(string key, string fallback = null)
        {
            try
            {
                var context = global::Android.App.Application.Context;
                // GetIdentifier returns 0 when the package has no string resource with that name.
                int id = context.Resources.GetIdentifier(key, "string", context.PackageName);
                if (id != 0)
                {
                    return context.GetString(id);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Validation text lookup failed");
            }
            // If there is no resource or the lookup fails, the given fallback is shown, or else
            // the key itself.
            return fallback ?? key;
        }

        #endregion
    }
}
