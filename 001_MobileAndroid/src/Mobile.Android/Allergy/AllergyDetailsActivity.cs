namespace Mobile.Android
{
	using System;
	using System.Collections.Generic;

	using Mobile.Android.UIUtilities;
	using Mobile.Android.Adapters;
	using Mobile.DOL.Common;

	using Newtonsoft.Json;

	using global::Android.App;
	using global::Android.OS;
	using global::Android.Util;
	using global::Android.Widget;
	using global::Android.Content;
	using global::Android.Text;

	using global::Android.Graphics;
	using Mobile.Util.Common;

    using Util.Common.Logging;
	using Util.Common.Validation;
	using Util.Common.Localization;
    using System.Linq;
	using global::Android.Views;
    using AndroidX.AppCompat.App;
    using global::Android.Runtime;
    using AndroidX.AppCompat.Widget;

    [Activity(Theme = "@style/DORVINIXTheme.NoActionBar",
		  ScreenOrientation = global::Android.Content.PM.ScreenOrientation.Portrait,
		  Exported =false)]
	public class AllergyDetailsActivity : BaseActivity
	{
		//NKDA list has a dummy neutral value in the first 
		//position of the list that should never be visible to the user
		private const int ALLERGY_TYPE_OTHER = 0;
		private const int ALLERGY_OTHER_ID = -1;
		/// <summary>
		/// Placeholder id for the entry inserted at position 0 of the spinner list. As int.MinValue
		/// it never equals ALLERGY_TYPE_OTHER (0) or ALLERGY_OTHER_ID (-1), so picking the
		/// placeholder neither shows the name field nor counts as Other.
		/// </summary>
		private const int INVALID_ALLERGY_ID = -2147483648; //int.MinValue;

		private Allergy _allergy;
		private List<Allergy> _allergiesList;
		private Spinner _spinnerSelectAllergy;
		private LinearLayout _linearLayoutAllergyName;
		private EditText _txtEnterAllergyName;
		private EditText _txtEnterAllergyReaction;

		//This flag is checked to display the appropriate action view display
		public bool _editAllergy = false;

		//This flag is set when user is adding/editing medication allergies
		private bool _isMedicationAllergy = false;

		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);

			// Create your application here
			SetContentView(Resource.Layout.AllergyDetailsLayout);

			var toolbar = FindViewById<global::AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.chatHotConnectionActivity_toolbarMain);
			SetSupportActionBar(toolbar);
			SupportActionBar.SetTitle(Resource.String.allergyDetailsTitle);
			SupportActionBar.SetDisplayShowHomeEnabled(true);
			SupportActionBar.SetDisplayHomeAsUpEnabled(true);

			_editAllergy = Intent.GetBooleanExtra(ApplicationSession.EXTRA_EDIT_ALLERGY, false);
			_isMedicationAllergy = Intent.GetBooleanExtra(ApplicationSession.EXTRA_IS_MEDICATION_ALLERGY, false);

			//Get the list of all non-drug allergies from the Intent's extra.
			string nonDrugAllergyListJson = Intent.GetStringExtra(ApplicationSession.EXTRA_NON_DRUG_ALLERGIES);
			// A null list means no selection list is built: medication or edit mode.
			_allergiesList = nonDrugAllergyListJson != null ? JsonConvert.DeserializeObject<List<Allergy>>(nonDrugAllergyListJson) : null;

			//Get the exisitng allergy details object from the Intent, if any
			string allergyDetailsJson = Intent.GetStringExtra(ApplicationSession.EXTRA_ALLERGY_DETAILS);
			// A missing or blank extra gives a new empty Allergy, so later code can always read
			// _allergy.
			_allergy = !string.IsNullOrWhiteSpace(allergyDetailsJson) ? JsonConvert.DeserializeObject<Allergy>(allergyDetailsJson) : new Allergy();

			SetupFields();
		}

		private void SetupFields()
		{
			try
			{
				//If _allergiesList is not null, the user is adding a non-drug allergy. 
				//Display the form with a Select options list.
				if (_allergiesList.IsNotNull() && !_editAllergy)
				{
					//Add a neutral item to the list, to be displayed in spinner at all times.
					_allergiesList.Insert(0, new Allergy() { AllergyId = INVALID_ALLERGY_ID});
					_spinnerSelectAllergy = FindViewById<Spinner>(Resource.Id.allergydetails_spinner_selectAllergy);

					_spinnerSelectAllergy.Adapter = new NonMedicationAllergyListAdapter(this, _allergiesList);
					_spinnerSelectAllergy.ItemSelected += AllergySelected;
				}

				//The select dropdown list is visible only when the user is adding a non drug allergy.
				FindViewById<LinearLayout>(Resource.Id.allergydetails_ll_selectAllergy).Visibility = _isMedicationAllergy || _editAllergy ? ViewStates.Gone : ViewStates.Visible;

				//For edit mode or the case where user selects Other, display the name edit view.
				_linearLayoutAllergyName = FindViewById<LinearLayout>(Resource.Id.allergydetails_ll_enterAllergyName);
				_txtEnterAllergyName = FindViewById<EditText>(Resource.Id.allergydetails_txt_enterAllergyName);
				_txtEnterAllergyReaction = FindViewById<EditText>(Resource.Id.allergydetails_txt_enterAllergyReaction);

				_linearLayoutAllergyName.Visibility = _isMedicationAllergy || _editAllergy ? ViewStates.Visible : ViewStates.Gone;
				_txtEnterAllergyName.Enabled = !_isMedicationAllergy && !_editAllergy;

				//If allergy details already exist, set the values
				if (_allergy != null)
				{
					_txtEnterAllergyName.Text = _allergy.Description;
					_txtEnterAllergyReaction.Text = _allergy.Reaction;
				}

				var btnAddAllergy = FindViewById<Button>(Resource.Id.allergydetails_btn_addAllergy);
				btnAddAllergy.Text = _editAllergy ? Localize.ButtonUpdateAllergy.t(this) : Localize.ButtonAddAllergy.t(this);
				btnAddAllergy.Click += (sender, e) => OnAddAllergyClicked();
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "AllergyDetailsActivity::SetupFields failed");
			}
		}

		private void AllergySelected(object sender, AdapterView.ItemSelectedEventArgs e)
		{
			// Spinner positions match _allergiesList indices, including the placeholder at 0, so
			// the selected entry becomes the allergy that is returned.
			_allergy = _allergiesList[e.Position];

			_linearLayoutAllergyName.Visibility = _allergy.AllergyId == ALLERGY_TYPE_OTHER ? ViewStates.Visible : ViewStates.Gone;
			// Switching entries discards any name typed for a previous Other choice.
			_txtEnterAllergyName.Text = null;
			ClearValidationErrors();
		}

		private void OnAddAllergyClicked()
		{
			try
			{
				if (ValidateFields())
				{
					// Only the Other entry takes the typed name. Any other list entry keeps its
					// own Description. This must run before the id is rewritten below, because it
					// tests for id 0.
					_allergy.Description = _allergy.AllergyId == ALLERGY_TYPE_OTHER ? _txtEnterAllergyName.Text : _allergy.Description;
					_allergy.Reaction = _txtEnterAllergyReaction.Text;

					//An allergy added via the 'Other' option gets
					//the AllergyId '-1' before being sent back.
					if (!_isMedicationAllergy)
					{
						if (_allergy.AllergyId == ALLERGY_TYPE_OTHER)
						{
							// Other becomes -1 only after the name was copied above. Medication
							// allergies keep their id unchanged.
							_allergy.AllergyId = ALLERGY_OTHER_ID;
						}
					}

					var intent = new Intent();
					intent.PutExtra(ApplicationSession.EXTRA_ALLERGY_DETAILS, JsonConvert.SerializeObject(_allergy));
					// The edit flag is sent back so the caller can tell an update from an add.
					intent.PutExtra(ApplicationSession.EXTRA_EDIT_ALLERGY, _editAllergy);
					SetResult(Result.Ok, intent);
					Finish();
				}

				// The keyboard is hidden whether or not validation passed.
				UIHelper.HideSoftKeyboard(this);
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "AllergyDetailsActivity::OnAddAllergyClicked failed");
			}
		}

		private Boolean ValidateFields()
		{
			Boolean isValid = true;

			// True for any entry that has a description, not only Other. The placeholder is
			// created without one, so leaving it selected fails the selection check.
			bool isOtherSelected = !string.IsNullOrWhiteSpace(_allergy.Description);

			//Validate Allergy dropdown selection
			if (!isOtherSelected && _isMedicationAllergy == false)
			{
				// The error is set on the text1 view of the row the spinner is showing, because a
				// Spinner has no error property of its own.
				var errorView = _spinnerSelectAllergy.FindViewById<TextView>(global::Android.Resource.Id.Text1);
				errorView.Error = GetString(Resource.String.allergyDetails_allergySelection_error);
				isValid = false;
			}

			//Validate Reaction input
			if (string.IsNullOrEmpty(_txtEnterAllergyReaction.Text))
			{
				_txtEnterAllergyReaction.Error = GetString(Resource.String.allergyDetails_reactionInput_error);
				isValid = false;
			}

			//Validate allergy name input
			if (string.IsNullOrEmpty(_txtEnterAllergyName.Text) && _allergy.AllergyId == ALLERGY_TYPE_OTHER && isOtherSelected)
			{
				_txtEnterAllergyName.Error = GetString(Resource.String.allergyDetails_allergySelection_error);
				isValid = false;
			}

			return isValid;
		}

		private void ClearValidationErrors()
		{
			try
			{
				var validationErrorView = _spinnerSelectAllergy.FindViewById<TextView>(global::Android.Resource.Id.Text1);
				if (validationErrorView.IsNotNull())
				{
					validationErrorView.Error = null;
				}

				_txtEnterAllergyReaction.Error = null;
				_txtEnterAllergyName.Error = null;
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "Exception trying to clear validation errors in AllergyDetailsActivity");
			}
		}
	}
}
