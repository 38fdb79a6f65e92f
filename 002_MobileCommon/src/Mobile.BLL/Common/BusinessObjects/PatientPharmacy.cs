/*
 * Holds one patient's pharmacy state for the UI: the pharmacies linked to the patient, the results
 * of a pharmacy search and the chosen pharmacy. Each service method creates a PharmacyService with
 * the credentials of User.Instance and awaits one call. Only when the response is successful does
 * it replace PatientPharmacies or SearchResults. The response is then returned so callers can read
 * its messages. When RestrictToState is set, in-state and mail-order pharmacies are listed first,
 * and pharmacies outside the state are not selected. The static validators check search form
 * fields, mostly by delegating to CommonFieldValidator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mobile.BLL.Common.Validation;
using Mobile.DOL.Common;
using Mobile.SAL.Common.ServiceAccess;
using Mobile.SAL.Common.DataTransferObjects.Response;
using Mobile.Util.Common.Logging;
using Mobile.Util.Common.Validation;

namespace Mobile.BLL.Common.BusinessObjects {
	[Serializable]
	public class PatientPharmacy {
		/// <summary>
		/// The radius choices for the search form, filled once by the static constructor in
		/// ascending order as strings, since the value is passed through unchanged as the radius
		/// argument of Search.
		/// </summary>
		public static List<string> SearchRadius { get; }

		// INSTANCE PROPERTIES --------------------------------------------------------------------

		public Pharmacy SelectedPharmacy { get; set; }
		/// <summary>
		/// Replaced as a whole from each successful linked-pharmacy response rather than edited in
		/// place, so a list held by a caller goes stale after the next call.
		/// </summary>
		public List<Pharmacy> PatientPharmacies { get; private set; }
		public List<Pharmacy> SearchResults { get; set; }
		/// <summary>
		/// Set only by Search: it is cleared on success and set on a failure that carries the
		/// "pharm_servicefailure" code. Any other failure leaves it as it was.
		/// </summary>
		public bool HasNewCropError { get; set; }
		/// <summary>
		/// A state code. When set, pharmacies in other states that are not mail order are ordered
		/// last and are not kept as SelectedPharmacy.
		/// </summary>
		public string RestrictToState { get; set; }

		// CONSTRUCTOR ----------------------------------------------------------------------------

		static PatientPharmacy()
		{
			List<string> radiusList = new List<string>();
			radiusList.Add("2");
			radiusList.Add("5");
			radiusList.Add("10");
			radiusList.Add("25");
			radiusList.Add("50");
			SearchRadius = radiusList;
		}

		/// <summary>
		/// Both lists start empty rather than null, so the UI can bind before any search.
		/// </summary>
		public PatientPharmacy()
		{
			this.SearchResults = new List<Pharmacy>();
			this.PatientPharmacies = new List<Pharmacy>();
		}

		// INSTANCE METHODS -----------------------------------------------------------------------

		public async Task<ServiceResponse> SearchByPatient(string patientIdEncrypted)
		{
			User user = User.Instance;
			PharmacyService svc = new PharmacyService(user.UserName, user.Password);

			PatientPharmacyResponse rsp = await svc.GetPatientPharmacies(patientIdEncrypted);
			if (rsp.Successful)
			{
				// Sorting descending on the bool puts the in-state and mail-order pharmacies
				// first, then orders by name within each group.
				if (!String.IsNullOrEmpty(this.RestrictToState)) 
				{
					this.PatientPharmacies = rsp.Pharmacies.OrderByDescending(p => p.IsMailOrder || p.State == this.RestrictToState).ThenBy(p => p.Name).ToList();
				} 
				else 
				{
					this.PatientPharmacies = rsp.Pharmacies;
				}

				// Validate pharmacy based on state and Mail Order
				if (!String.IsNullOrEmpty(this.RestrictToState) && rsp.Pharmacies != null)
				{
					// When a state is set, this ordering replaces the one made above. For example,
					// with RestrictToState "TX", a mail-order pharmacy in "NY" lands in the first
					// group and a retail one in "NY" lands in the second.
					var pharms = rsp.Pharmacies.Where(p => p.IsMailOrder || p.State == this.RestrictToState).OrderBy(p => p.Name);
					var unselectablePharm = rsp.Pharmacies.Where(p => p.State != this.RestrictToState && !p.IsMailOrder).OrderBy(p => p.Name);
					this.PatientPharmacies = pharms.Concat(unselectablePharm).ToList();
				}
				else
				{
					this.PatientPharmacies = rsp.Pharmacies;
				}
			}
			return rsp;
		}

		public async Task<ServiceResponse> Search(PharmacyService.PharmacySearchSelection searchSelection,
			PharmacyService.PHARMACY_FILTER_BY_TYPE filterType, string radius, List<string> searchParams, string visitState = null)
		{
			User user = User.Instance;
			PharmacyService svc = new PharmacyService(user.UserName, user.Password);

			// On failure, SearchResults keeps its previous contents.
			PharmacySearchResponse rsp = await svc.Search(searchSelection, filterType, radius, searchParams, visitState);
			if (rsp.Successful)
			{
				this.HasNewCropError = false;
				this.SearchResults = rsp.Pharmacies;
			}
			else
			{
				// Stops at the first matching code. Messages with a null Code are skipped.
				foreach (ResponseMessage responseMessage in rsp.Messages)
				{
					if (responseMessage.Code != null && responseMessage.Code.Equals("pharm_servicefailure"))
					{
						this.HasNewCropError = true;
						break;
					}
				}
			}
			return rsp;
		}

		public async Task<ServiceResponse> AssociatePatientToPharmacy(string patientIdEncrypted, Pharmacy pharmacy)
		{
			User user = User.Instance;
			PharmacyService svc = new PharmacyService(user.UserName, user.Password);

			AssociatePatientToPharmacyResponse rsp = await svc.AssociatePatientToPharmacy(patientIdEncrypted, pharmacy);
			if (rsp.Successful)
			{
				if (!String.IsNullOrEmpty(this.RestrictToState)) 
				{
					this.PatientPharmacies = rsp.Pharmacies.OrderByDescending(p => p.IsMailOrder || p.State == this.RestrictToState).ThenBy(p => p.Name).ToList();
				} 
				else 
				{
					this.PatientPharmacies = rsp.Pharmacies;
				}
				try
				{
					// Matches on NcpdpID, so the argument may be a search result object rather
					// than an element of the new list. With no match and no state restriction,
					// SelectedPharmacy becomes null.
					Pharmacy selectedPharmacy = this.PatientPharmacies.Find(delegate(Pharmacy p) { return p.NcpdpID.Equals(pharmacy.NcpdpID); });

					// A pharmacy that is linked but outside RestrictToState and not mail order is
					// linked to the patient yet not kept as the selection.
					if (!String.IsNullOrEmpty(this.RestrictToState) && selectedPharmacy.State != this.RestrictToState && !selectedPharmacy.IsMailOrder) 
					{
						selectedPharmacy = null;
					}

					this.SelectedPharmacy = selectedPharmacy;
				}
				catch (Exception ex)
				{
					// An exception here, such as a null NcpdpID, is only logged. SelectedPharmacy
					// keeps its previous value and the successful response is still returned.
					Logger.Instance.Error(ex, "Exception locating associated pharmacy");
				}
			}

			return rsp;
		}

		public async Task<ServiceResponse> DisassociatePatientToPharmacy(string patientIdEncrypted, long pharmacyId)
		{
			User user = User.Instance;
			PharmacyService svc = new PharmacyService(user.UserName, user.Password);

			DeletePatientPharmacyResponse rsp = await svc.DeletePatientPharmacy(patientIdEncrypted, pharmacyId);
			if (rsp.Successful)
			{
				if (!String.IsNullOrEmpty(this.RestrictToState)) 
				{
					this.PatientPharmacies = rsp.Pharmacies.OrderByDescending(p => p.IsMailOrder || p.State == this.RestrictToState).ThenBy(p => p.Name).ToList();
				} 
				else 
				{
					this.PatientPharmacies = rsp.Pharmacies;
				}
			}
			return rsp;
		}

        /// <summary>
        /// Returns null for a null pharmacy or a failed geocode, so callers must handle null rather
        /// than an exception.
        /// </summary>
        public async Task<GeoLocation> GetGeoLocation(Pharmacy pharmacy)
		{
			if (pharmacy == null)
			{
				return null;
			}

            LocationService svc = new LocationService();
			GetGeoCodeResponse rsp = await svc.GetGeoCode(pharmacy.Address1, pharmacy.City, pharmacy.State, pharmacy.PostalCode);
			if (rsp.Successful)
			{
				return rsp.GeoLocation;
			}
			return null;
		}

		/// <summary>
		/// Checks the fields as a group and may return several errors. For example, city "Austin"
		/// with state empty gives only the state error. Radius alone gives no error, because radius
		/// takes part only in the all-empty check.
		/// </summary>
		public static ValidationContainer ValidateSearchCriteria(string city, string state, string zip, string radius)
		{
			ValidationContainer container = new ValidationContainer();

			bool cityEmpty = String.IsNullOrWhiteSpace(city);
			bool stateEmpty = String.IsNullOrWhiteSpace(state);
			bool zipEmpty = String.IsNullOrWhiteSpace(zip);
			bool radiusEmpty = String.IsNullOrWhiteSpace(radius);

			// If all fields are empty
			if (cityEmpty && stateEmpty && zipEmpty && radiusEmpty)
			{
				container.Add(ValidationMessageType.ERROR, "validation_pharmacy_search_all_fields_empty");
			}

			// If City is entered and State empty
			if (!cityEmpty)
			{
				if (stateEmpty)
				{
					container.Add(ValidationMessageType.ERROR, "validation_pharmacy_search_state_empty");
				}
			}

			// If State is entered and city empty
			if (!stateEmpty)
			{
				if (cityEmpty)
				{
					container.Add(ValidationMessageType.ERROR, "validation_pharmacy_search_city_empty");
				}
			}

			return container;
		}

		public static ValidationContainer ValidatePostalCode(string postalCode, bool required = false)
		{
			return CommonFieldValidator.ValidatePostalCode(postalCode, required);
		}

		public static ValidationContainer ValidatePhoneNumber(string phoneNumber)
		{
			return CommonFieldValidator.ValidatePhoneNumber(phoneNumber, false);
		}

		public static ValidationContainer ValidateCity(string city)
		{
			return CommonFieldValidator.StringRequired(city, "validation_pharmacy_search_city_empty");
		}

		public static ValidationContainer ValidateState(string state)
		{
			return CommonFieldValidator.StringRequired(state, "validation_pharmacy_search_state_empty");
		}

		public static ValidationContainer ValidateRadius(string radius)
		{
			return CommonFieldValidator.StringRequired(radius, "validation_pharmacy_search_radius_empty");
		}

		public void FilterResults(PharmacyService.PharmacyFilterByType type)
		{
			if (this.SearchResults != null)
			{
				// Removes entries from SearchResults in place. Entries with null Types survive
				// both filters, and any other filter type leaves the list untouched.
				switch (type._type)
				{
					case PharmacyService.PHARMACY_FILTER_BY_TYPE.Retail:
						// If restricting to state, include MailOrder pharm. Validated later in the selection process.
						if (String.IsNullOrEmpty(this.RestrictToState)) 
						{
							// With no state restriction, Retail drops mail-order pharmacies. With
							// a restriction they stay, and selection handles them.
							this.SearchResults.RemoveAll(x => x.Types != null && x.Types.Contains("MailOrder"));
						}
						break;
					case PharmacyService.PHARMACY_FILTER_BY_TYPE.MailOrder:
						// Keeps only pharmacies whose Types list includes "MailOrder".
						this.SearchResults.RemoveAll(x => x.Types != null && !x.Types.Contains("MailOrder"));
						break;
				}
			}
		}
	}
}
