/*
 * Wraps the patient-detail and lookup service calls and keeps some of their results in memory,
 * alongside field validators and text formatting for a primary care physician. Each network method
 * builds a fresh service from the credentials in User.Instance and awaits one call. If that call
 * throws, the method logs the exception and returns a new response with Successful = false, so
 * callers check Successful instead of catching; GetPatientSettings only logs. ContactInfo,
 * UpdateContactInfo and Details copy successful results into this object's properties, while
 * GetPatientSettings and VerifyCoreServices write into the shared User.Instance. Details must
 * succeed before the name lookups, which search lists only it fills.
 */
using Mobile.DOL.Common;
using Mobile.SAL.Common.ServiceAccess;
using Mobile.Util.Common.Logging;
using Mobile.Util.Common.Validation;
using System;
using System.Collections.Generic;
using Mobile.SAL.Common.DataTransferObjects.Request;
using System.Text;
using System.Linq;
using System.Threading.Tasks;
using Mobile.BLL.Common.Validation;
using Mobile.SAL.Common.DataTransferObjects.Response;

namespace Mobile.BLL.Common.BusinessObjects
{
    [Serializable]
    public class PatientDetails
    {
        public PatientDetails()
        {
        }
		
		public static readonly float MAX_PROFILE_PHOTO_WIDTH = 600;
		public static readonly float MAX_PROFILE_PHOTO_HEIGHT = 600;
		    
        /// <summary>
        /// Null until ContactInfo or UpdateContactInfo succeeds; a failed call leaves the previous
        /// value in place.
        /// </summary>
        public PatientContact PatientContact { get; set; }

        /// <summary>
        /// Tri-state flags copied unchanged from a successful Details response; null means Details
        /// has not succeeded yet or the service sent no value.
        /// </summary>
        public bool? HasPatientMedications { get; set; }
        public bool? HasPatientMedicalConditions { get; set; }
        public bool? HasPatientAllergies { get; set; }

		/// <summary>
		/// These lists are taken from the Details response as they are, so unlike the Patient*
		/// lists below they can stay null; the name lookups search Allergies and MedicalConditions.
		/// </summary>
		public List<Allergy> Allergies { get; set; }
		public List<MedicalCondition> MedicalConditions { get; set; }
		public List<MedicationFrequency> MedicationFrequencies { get; set; }

		/// <summary>
		/// After a successful Details these three are never null, because missing response lists
		/// become empty lists; PatientMedications also has its MedicationId 0 entries removed.
		/// </summary>
		public List<Medication> PatientMedications { get; set; }
		public List<Allergy> PatientAllergies { get; set; }
		public List<MedicalCondition> PatientMedicalConditions { get; set; }

        /// <summary>
        /// Null when the Details response carries no social history object.
        /// </summary>
        public List<SocialHistoryQuestion> SocialHistory { get; set; }

		/// <summary>
		/// List.Find returns the first allergy whose Description equals the name exactly
		/// (case-sensitive ordinal string.Equals), or null if none does. Allergies is null until
		/// Details succeeds, and calling this before then throws.
		/// </summary>
		public Allergy AllergyByName(string name)
		{
			return Allergies.Find(p => p.Description.Equals(name));
		}

		/// <summary>
		/// Same first-exact-match search as AllergyByName, over MedicalConditions; it also needs a
		/// prior successful Details.
		/// </summary>
		public MedicalCondition MedicalConditionByName(string name)
		{
			return MedicalConditions.Find(p => p.Description.Equals(name));
		}

        /// <summary>
        /// Loads contact info and caches it in PatientContact only when the service reports
        /// success.
        /// </summary>
        public async Task<ServiceResponse> ContactInfo(string patientIdEncrypted)
        {
            try{
                // Credentials are read from the shared user singleton on every call, so a sign-in
                // change takes effect on the next request without rebuilding this object.
                var currentUser = User.Instance;
                var service     = new PatientDetailService(currentUser.UserName, currentUser.Password);
                var response    = await service.ContactInfo(patientIdEncrypted);
                if(response.Successful) PatientContact = response.PatientContact;
                return response;
            } catch(Exception e) {
                Logger.Instance.Error(e, "PatientDetail.ContactInfo failed");
                // Returning a failed response instead of rethrowing means a transport error and a
                // service-side failure both show up to the caller as Successful == false.
                return new PatientContactInfoResponse{ Successful = false };
            }
        }

        /// <summary>
        /// Static and stateless: the accounts are returned to the caller and nothing is cached here
        /// or on the user.
        /// </summary>
        public static async Task<EligibilityAccountsResponse> GetEligibilityAccounts()
        {
            try
            {
                var currentUser = User.Instance;
                var service = new PatientDetailService(currentUser.UserName, currentUser.Password);
                var response = await service.GetEligibilityAccounts();
                return response;
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Failed to get eligibility accounts.");
                return new EligibilityAccountsResponse { Successful = false };
            }
        }

        /// <summary>
        /// Gets the PatientSettings of the current User and stores them in the current User Singleton instance
        /// </summary>
        public static async Task GetPatientSettings()
        {
            // Nothing is returned, so a caller can only see failure as
            // User.Instance.PatientSettings keeping its earlier value; exceptions are logged and
            // swallowed.
            try
            {
                var currentUser = User.Instance;
                var service = new PatientDetailService(currentUser.UserName, currentUser.Password);
                var response = await service.GetPatientSettings();
                if (response.Successful)
                {
                    User.Instance.PatientSettings = response.PatientSettings;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Failed to get patient settings.");
            }
        }

        /// <summary>
        /// Loads demographic answers and adds a list form of each answer's stored value for the UI
        /// to edit.
        /// </summary>
        public static async Task<CustomDemographicsResponse> GetCustomDemographics(string patientIdEncrypted)
        {
            try{
                var currentUser = User.Instance;
                var service     = new PatientDetailService(currentUser.UserName, currentUser.Password);
                var response    = await service.GetCustomDemographics(patientIdEncrypted);

                // The loop runs only when the call succeeded and Answers is not null, so a failed
                // or empty response is returned untouched.
                if (response.Successful && response.Answers != null)
                {
                    foreach(DemographicAnswer answer in response.Answers)
                    {
                        // Values are stored pipe-delimited; "A|B" becomes ["A","B"], and an empty
                        // string becomes one empty item. A null Value throws here, and the catch
                        // turns the whole call into a failed response.
                        answer.ValueAsList = new List<string>(answer.Value.Split('|'));
                    }
                }

                return response;


            } catch(Exception e) {
                Logger.Instance.Error(e, "Custom demographic failed");
                return new CustomDemographicsResponse{ Successful = false };
            }
        }

        /// <summary>
        /// Returns the service's language list directly; nothing is cached.
        /// </summary>
        public static async Task<PatientLanguagesResponse> GetLanguages()
        {
            try
            {
                var currentUser = User.Instance;
                var service     = new PatientDetailService(currentUser.UserName, currentUser.Password);
                var response    = await service.GetLanguages();

                return response;
            } catch(Exception e) {
                Logger.Instance.Error(e, "Patient Langauges failed");
                return new PatientLanguagesResponse{ Successful = false };
            }
        }
		
		/// <summary>
		/// Returns the stored physician for the patient without caching it.
		/// </summary>
		public static async Task<PatientPcpResponse> GetPcp(string patientIdEncrypted)
		{
			try{
                var currentUser = User.Instance;
                var service     = new PatientDetailService(currentUser.UserName, currentUser.Password);
                var response    = await service.GetPcp(patientIdEncrypted);

                return response;
            } catch(Exception e) {
                Logger.Instance.Error(e, "Get PCP failed");
                return new PatientPcpResponse { Successful = false };
            }
		}

        /// <summary>
        /// Saves the physician through one of two service endpoints, depending on where the record
        /// came from.
        /// </summary>
        public static async Task<ServiceResponse> SavePcp(string patientIdEncrypted, bool hasPcp, PrimaryCarePhysician pcp)
        {
            try
            {
                var currentUser = User.Instance;
                var service     = new PatientDetailService(currentUser.UserName, currentUser.Password);

                // A null pcp, or one not flagged IsUploadedFromFile, goes to the manual save,
                // which also receives hasPcp. For example, hasPcp false with a null pcp records
                // that there is no physician. Otherwise the search save is used, and hasPcp is not
                // sent.
                if(pcp == null || !pcp.IsUploadedFromFile)
                {
                    return await service.SavePcpFromManual(hasPcp, pcp, patientIdEncrypted);
                }
                else
                {
                    return await service.SavePcpFromSearch(pcp, patientIdEncrypted);
                }
            } catch(Exception e) {
                Logger.Instance.Error(e, "Save PCP failed");
                // The failure object is a PatientPcpResponse returned through the ServiceResponse
                // type.
                return new PatientPcpResponse { Successful = false };
            }
        }
		
        /// <summary>
        /// Reverses the split done in GetCustomDemographics before sending the answers to the
        /// service.
        /// </summary>
        public async Task<ServiceResponse> UpdateCustomDemographics(string patientIdEncrypted, List<DemographicAnswer> demographicAnswers)
        {
            try{
                var currentUser = User.Instance;
                var service     = new PatientDetailService(currentUser.UserName, currentUser.Password);

                foreach(DemographicAnswer answer in demographicAnswers)
                {
                    // Rewrites Value in place on the caller's answer objects, so ["A","B"] becomes
                    // "A|B". An item that itself contains '|' is split into two items on the next
                    // read. A null ValueAsList throws, and the catch makes the call a failure.
                    answer.Value = String.Join("|", answer.ValueAsList.ToArray());
                }

                var response    = await service.UpdateCustomDemographics(patientIdEncrypted, demographicAnswers);

                return response;
            } catch(Exception e) {
                Logger.Instance.Error(e, "Update custom demographics failed");
                return new CustomDemographicsResponse{ Successful = false };
            }
        }

        /// <summary>
        /// Checks the account's core services and records the result on the shared user.
        /// </summary>
        public static async Task<VerifyCoreServicesResponse> VerifyCoreServices()
        {
            try
            {
                User currentUser = User.Instance;
                var service = new PatientDetailService(currentUser.UserName, currentUser.Password);
                var response = await service.VerifyCoreServices();

                if (response.Successful)
                {
                    // Reads the nested core-services object of the response. If it is null this
                    // throws, the flag is left unchanged, and the catch returns a failure.
                    User.Instance.HasCoreServices = response.DorvoraCoreServices.HasCoreServices;
                }

                return response;
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Verify core services failed");
                return new VerifyCoreServicesResponse { Successful = false };
            }
        }

        /// <summary>
        /// Sends edited contact info, with isPatientCreation passed through unchanged.
        /// </summary>
        public async Task<ServiceResponse> UpdateContactInfo(PatientContact contactInfo, bool isPatientCreation)
        {
            try {
                var currentUser = User.Instance;
                var service     = new PatientDetailService(currentUser.UserName, currentUser.Password);

                // Both phone fields are normalised in place on the caller's object before sending,
                // so the caller sees the parsed values even when the save fails.
                contactInfo.HomePhone   = CommonFieldValidator.ParsePhoneNumber(contactInfo.HomePhone);
                contactInfo.MobilePhone = CommonFieldValidator.ParsePhoneNumber(contactInfo.MobilePhone);
                
                var response    = await service.UpdateContactInfo(contactInfo, isPatientCreation);
                // On success the cache takes the server's returned contact, not the object that
                // was sent.
                if(response.Successful) PatientContact = response.PatientContact;
                return response;
            } catch(Exception e) {
                Logger.Instance.Error(e, "PatientDetail.UpdateContactInfo failed");
                return new PatientContactInfoResponse{ Successful = false };
            }
        }

        /// <summary>
        /// Loads the medical history and the lookup lists, and fills this object's properties only
        /// when the response is successful.
        /// </summary>
        public async Task<ServiceResponse> Details(string patientIdEncrypted)
        {
            try
            {
                var currentUser = User.Instance;
                var service     = new PatientDetailService(currentUser.UserName, currentUser.Password);
                var response    = await service.Details(patientIdEncrypted);

                if(response.Successful)
                {
                    HasPatientMedications    = response.HasPatientMedications;
                    HasPatientAllergies      = response.HasPatientAllergies;
                    HasPatientMedicalConditions  = response.HasPatientMedicalConditions;
                    Allergies                = response.Allergies;
                    MedicalConditions        = response.MedicalConditions;
                    MedicationFrequencies    = response.MedicationFrequencies;
                    // Missing patient lists are replaced with empty lists, so screens can iterate
                    // them without null checks.
                    PatientMedications       = response.PatientMedications != null ? response.PatientMedications : new List<Medication>();
                    PatientAllergies         = response.PatientAllergies != null ? response.PatientAllergies : new List<Allergy>();
                    PatientMedicalConditions = response.PatientMedicalConditions != null ? response.PatientMedicalConditions : new List<MedicalCondition>();
                    SocialHistory            = response.SocialHistory?.Questions;

                    if (PatientMedications != null)
                    {
                        // RemoveAll drops every medication whose MedicationId is 0 and returns how
                        // many it dropped. For example, with three medications where one has id 0,
                        // removed is 1 and two remain.
                        var removed = PatientMedications.RemoveAll(item => item.MedicationId == 0);
                        Logger.Instance.Debug("# Removed NONE medications = " + removed);
                    }
                }

                return response;
            } catch(Exception e) {
                Logger.Instance.Error(e, "PatientDetails.Details failed");
                return new PatientDetailsResponse{ Successful = false };
            }
        }

        /// <summary>
        /// Sends the whole medical history in one request; socialHistory defaults to null when the
        /// caller has none.
        /// </summary>
        public async Task<ServiceResponse> Update(string patientIdEncrypted, bool hasMedications, bool hasMedicationAllergies, bool hasMedicalConditions, List<Medication> meds, List<Allergy> allergies, List<MedicalCondition> conditions, List<SocialHistoryQuestion> socialHistory = null)
        {
            try{
                var currentUser = User.Instance;
                var service     = new PatientDetailService(currentUser.UserName, currentUser.Password);
                foreach(var medication in meds)
                {
                    // Negative PatientMedicationId values are cleared to null on the caller's
                    // objects before sending, so -1 becomes null while 0 and positive ids stay as
                    // they are. A null meds list throws here, and the catch returns a failure.
                    if(medication.PatientMedicationId != null && medication.PatientMedicationId < 0) 
                    { 
                        medication.PatientMedicationId = null;
                    }
                }
                var response    = await service.Update(patientIdEncrypted, hasMedications, hasMedicationAllergies, hasMedicalConditions, meds, allergies, conditions, socialHistory);
                return response;
            } catch(Exception e) {
                Logger.Instance.Error(e, "PatientDetails.Update failed");
                return new PatientDetailsResponse { Successful = false };
            }
        }

        /// <summary>
        /// Returns the date of the patient last profile update.
        /// </summary>
        public static async Task<ServiceResponse> LastProfileUpdate(string patientIdEncrypted)
        {
            // Returns the service response as it is; on an exception the failure object is a
            // ProfilePictureResponse.
            try
            {
                var currentUser = User.Instance;
                var service     = new PatientDetailService(currentUser.UserName, currentUser.Password);
                return await service.LastProfileUpdate(patientIdEncrypted);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "PatientDetails.LastProfileUpdate failed");
                return new ProfilePictureResponse{ Successful = false };
            }
        }


        public static async Task<ProfilePictureResponse> ClearProfilePicture(string patientIdEncrypted)
        {
			// Asks the service to remove the stored picture; nothing is cached locally.
			try
			{
                var currentUser = User.Instance;
                var service = new PatientDetailService(currentUser.UserName, currentUser.Password);
                return await service.ClearProfilePicture(patientIdEncrypted);
            }
			catch (Exception e)
			{
			    Logger.Instance.Error(e, "PatientDetails.ClearProfilePicture failed");
			    return new ProfilePictureResponse{ Successful = false };
			}
        }

        public static async Task<ProfilePictureResponse> SaveProfilePicture(string patientIdEncrypted, string imageData, string filename)
        {
			// imageData and filename are passed through unchanged; any resizing or encoding must
			// happen before this call.
			try
			{
                var currentUser = User.Instance;
                var service = new PatientDetailService(currentUser.UserName, currentUser.Password);
                return await service.SaveProfilePicture(patientIdEncrypted, imageData, filename);
            }
			catch (Exception e)
			{
			    Logger.Instance.Error(e, "PatientDetails.SaveProfilePicture failed");
			    return new ProfilePictureResponse{ Successful = false };
			}
        }

        /// <summary>
        /// Uses LookupService instead of PatientDetailService, passing searchString unchanged, and
        /// returns the matches without caching.
        /// </summary>
        public static async Task<LookupMedicationResponse> GetFilteredMedications(string searchString)
        {
            try{
                var currentUser = User.Instance;
                var service     = new LookupService(currentUser.UserName, currentUser.Password);
                var response    = await service.MedicationSearch(searchString);

                return response;
            } catch(Exception e) {
                Logger.Instance.Error(e, "GetFilteredMedications failed");
                return new LookupMedicationResponse { Successful = false };
            }
        }

        public async Task<TytoPairingResponse> GetTytoPairingInfo(string patientIdEncrypted, string ssid, string ssidPassword)
        {
            // Passes the patient id and the network name and password to the service, and returns
            // the pairing data it sends back.
            try
            {
                var currentUser = User.Instance;
                var service = new PatientDetailService(currentUser.UserName, currentUser.Password);
                return await service.GetTytoPairingInfo(patientIdEncrypted, ssid, ssidPassword);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "PatientDetails.GetTytoPairingInfo failed");
                return new TytoPairingResponse() { Successful = false };
            }
        }

        public async Task<TytoPairingResponse> GetTytoStationPairingInfo(string stationId, string ssid, string ssidPassword)
        {
            // Same flow as the patient pairing call, keyed by a station id instead of a patient
            // id.
            try
            {
                var currentUser = User.Instance;
                var service = new PatientDetailService(currentUser.UserName, currentUser.Password);
                return await service.GetTytoStationPairingInfo(stationId, ssid, ssidPassword);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "PatientDetails.GetTytoPairingInfo failed");
                return new TytoPairingResponse() { Successful = false };
            }
        }

        public async Task<TytoTermsResponse> GetTytoTermsInfo()
        {
            // Fetches terms text with no patient argument; failure yields an empty failed
            // response.
            try
            {
                var currentUser = User.Instance;
                var service = new PatientDetailService(currentUser.UserName, currentUser.Password);
                return await service.GetTytoTermsInfo();
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "PatientDetails.GetTytoTermsInfo failed");
                return new TytoTermsResponse() { Successful = false };
            }
        }
		
		/// <summary>
		/// Each validator below builds a new container and merges the results of one or two
		/// CommonFieldValidator checks into it; the string arguments are message keys.
		/// </summary>
		public static ValidationContainer ValidateAddress(string name)
		{
			var validationContainer = new ValidationContainer();
			validationContainer.Merge(CommonFieldValidator.StringRequired(name, "validation_contact_address_empty"));
			return validationContainer;
		}

		public static ValidationContainer ValidateCity(string city)
		{
			var validationContainer = new ValidationContainer();
			validationContainer.Merge(CommonFieldValidator.StringRequired(city, "validation_contact_city_empty"));
			return validationContainer;
		}

        /// <summary>
        /// The length check runs only when the required check passed, so an empty state yields one
        /// error, not two. "CA" passes, and "Cal" fails on length.
        /// </summary>
        public static ValidationContainer ValidateState(string name)
		{
			var validationContainer = new ValidationContainer();
			validationContainer.Merge(CommonFieldValidator.StringRequired(name, "validation_state_empty"));
		    if (!validationContainer.HasErrors())
            {
                validationContainer.Merge(CommonFieldValidator.StringLengthEquals(name, 2, "validation_state_length"));   
            }
			return validationContainer;
		}

		/// <summary>
		/// The true argument is passed to ValidatePostalCode together with the value.
		/// </summary>
		public static ValidationContainer ValidatePostalCode(string name)
		{
			var validationContainer = new ValidationContainer();
			validationContainer.Merge(CommonFieldValidator.ValidatePostalCode(name, true));
			return validationContainer;
		}

		public static ValidationContainer ValidatePhoneNumber(string phoneNumber)
		{
			var validationContainer = new ValidationContainer();
			validationContainer.Merge(CommonFieldValidator.ValidatePhoneNumber(phoneNumber, false, false));
			return validationContainer;
		}

		/// <summary>
		/// Whether an empty email is an error depends on the caller's required flag.
		/// </summary>
		public static ValidationContainer ValidateEmail(string email, bool required)
		{
			var validationContainer = new ValidationContainer();
			validationContainer.Merge(CommonFieldValidator.ValidateEmailAddress(email, required, false));
			return validationContainer;
		}

		/// <summary>
		/// Checks that the free-text description is filled in when the user picks an "other"
		/// medical condition.
		/// </summary>
		public static ValidationContainer ValidateMedicalConditionOther(string desc)
		{
			var validationContainer = new ValidationContainer();
			validationContainer.Merge(CommonFieldValidator.StringRequired(desc, "validation_medical_condition_other_required"));
			return validationContainer;
		}

		public static ValidationContainer ValidateMedicalAllergyOther(string desc)
		{
			var validationContainer = new ValidationContainer();
			validationContainer.Merge(CommonFieldValidator.StringRequired(desc, "validation_medical_allergy_other_required"));
			return validationContainer;
		}
		
		/// <summary>
		/// Builds multi-line display text in a fixed order: name line, practice, address lines,
		/// city/state/zip, then phone and fax. Blank parts are skipped, and a null pcp gives an
		/// empty string.
		/// </summary>
		public static string BuildPcp(PrimaryCarePhysician pcp, string phoneTitle, string faxTitle)
		{
            var builder = new StringBuilder();

            if(pcp != null)
            {
                // The outer test uses IsNullOrWhiteSpace for the first name but IsNullOrEmpty for
                // the last name, and the inner appends use IsNullOrEmpty. Suffix and credentials
                // appear only when this block runs.
                if (!string.IsNullOrWhiteSpace(pcp.FirstName) || !string.IsNullOrEmpty(pcp.LastName))
				{
					var nameBuild = new StringBuilder();
					if (!string.IsNullOrEmpty(pcp.FirstName))
						nameBuild.Append(pcp.FirstName);
					if (!string.IsNullOrEmpty(pcp.LastName))
					{
						if (nameBuild.Length > 0)
							nameBuild.Append(" ");
						nameBuild.Append(pcp.LastName);
					}
					// Suffix and credentials each get a leading space, so LastName "Lee" with
					// Credentials "MD" gives "Lee MD".
					if (!string.IsNullOrEmpty(pcp.Suffix))
					{
						nameBuild.Append(" ");
						nameBuild.Append(pcp.Suffix);
					}
					if (!string.IsNullOrEmpty(pcp.Credentials))
					{
						nameBuild.Append(" ");
						nameBuild.Append(pcp.Credentials);
					}

					builder.AppendLine(nameBuild.ToString());
				}

				if (!string.IsNullOrWhiteSpace(pcp.PracticeName))
				{
					builder.AppendLine(pcp.PracticeName);
				}

				if (!string.IsNullOrWhiteSpace(pcp.Address1))
					builder.AppendLine(pcp.Address1);

				if (!string.IsNullOrWhiteSpace(pcp.Address2))
					builder.AppendLine(pcp.Address2);

				// Produces "City, ST Zip" with separators only between present parts. For example,
				// "Austin", "TX" and "78701" give "Austin, TX 78701", and State "TX" with Zip
				// "78701" alone gives "TX 78701".
				if (!string.IsNullOrWhiteSpace(pcp.City) ||
					!string.IsNullOrWhiteSpace(pcp.State) ||
				    !string.IsNullOrWhiteSpace(pcp.ZipCode))
				{
					var cszBuilder = new StringBuilder();
					if (!string.IsNullOrWhiteSpace(pcp.City))
					{
						cszBuilder.Append(pcp.City);
					}
					if (!string.IsNullOrWhiteSpace(pcp.State))
					{
						if (!string.IsNullOrWhiteSpace(pcp.City))
							cszBuilder.Append(", ");
						cszBuilder.Append(pcp.State);
					}
					if (!string.IsNullOrWhiteSpace(pcp.ZipCode))
					{
						if (!string.IsNullOrWhiteSpace(pcp.City) || !string.IsNullOrWhiteSpace(pcp.State))
							cszBuilder.Append(" ");
						cszBuilder.Append(pcp.ZipCode);
					}

					builder.AppendLine(cszBuilder.ToString());
				}

				// Each contact number line is the caller's label, a space, then the number
				// formatted by FormatPhone.
				if (!string.IsNullOrWhiteSpace(pcp.PhoneNumber))
					builder.AppendLine(phoneTitle + " " + FormatPhone(pcp.PhoneNumber));

				if (!string.IsNullOrWhiteSpace(pcp.FaxNumber))
					builder.AppendLine(faxTitle + " " + FormatPhone(pcp.FaxNumber));

				// Strips the final '\n' so the text does not end with an empty line; only that one
				// character is removed.
				if (builder.Length > 0 && builder[builder.Length - 1] == '\n')
					builder.Remove(builder.Length - 1, 1);
            }

            return builder.ToString();
		}

		/// <summary>
		/// Reformats a 10-digit number as "(AAA) BBB-CCCC" after removing parentheses, dots, dashes
		/// and spaces. Anything else comes back exactly as passed in. A null phone throws, but
		/// BuildPcp calls this only with non-blank values.
		/// </summary>
		public static string FormatPhone(string phone)
		{
			var formatted = phone.Replace("(", "");
			formatted = formatted.Replace(")", "");
			formatted = formatted.Replace(".", "");
			formatted = formatted.Replace("-", "");
			formatted = formatted.Replace(" ", "");

			long number;
			// The cleaned text must parse as a long and be exactly 10 characters. "555.123.4567"
			// becomes "5551234567" and passes, while "+1 555 123 4567" becomes 12 characters and
			// is returned unchanged.
			if (!long.TryParse(formatted, out number) || formatted.Length != 10)
			{
				return phone;
			}

			// Splits the 10 digits 3/3/4, so "5551234567" gives "555", "123" and "4567", which
			// format as "(555) 123-4567".
			var area = formatted.Substring(0, 3);
			var first = formatted.Substring(3, 3);
			var second = formatted.Substring(6, 4);

			return string.Format("({0}) {1}-{2}", area, first, second);
		}
    }
}
