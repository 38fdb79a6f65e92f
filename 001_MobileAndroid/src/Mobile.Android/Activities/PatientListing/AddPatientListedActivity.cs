/*
 * Lists the signed-in user's unregistered patients and lets the user pick one to add to the
 * account. When a patient is picked, the code either fetches registration options and opens the
 * demographics screen, or adds the patient as a dependent. Some patients need the user to accept a
 * care-authorization prompt before they are added. A successful add is followed by a fresh login,
 * and then the dependents screen opens with the new patient's encrypted ID when it can be found.
 */
using System;
using System.Collections.Generic;

using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Widget;


using Android.Content;
using Android.Views;
using Mobile.Util.Common;
using Mobile.Util.Common.Logging;
using Mobile.Util.Common.Localization;
using Mobile.Android.UIUtilities;
using AndroidX.RecyclerView.Widget;
using AndroidX.ViewPager.Widget;
using Mobile.Android.Adapters;
using Mobile.BLL.Common.BusinessObjects;
using AndroidX.AppCompat.Widget;
using System.Threading.Tasks;
using System.Timers;
using AndroidX.Fragment.App;
using System.Threading;
using Mobile.DOL.Common;
using Color = Android.Graphics.Color;
using View = Android.Views.View;

namespace Mobile.Android
{
	/// <summary>
	/// Portrait-only and not exported, so only this app can start it.
	/// </summary>
	[Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = global::Android.Content.PM.ScreenOrientation.Portrait, Exported = false)]

	public class AddPatientListedActivity : BaseActivity
	{
		/// <summary>
		/// Any exception during setup is logged and the error page is started; this activity is not
		/// finished here.
		/// </summary>
		protected override void OnCreate(Bundle bundle)
		{
			try
			{
				base.OnCreate(bundle);
				SetContentView(Resource.Layout.activity_add_patient_list);

				var toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
				SetSupportActionBar(toolbar);
				SupportActionBar.SetDisplayShowHomeEnabled(display: true);
				SupportActionBar.SetDisplayHomeAsUpEnabled(display: true);
				SupportActionBar.SetTitle(Resource.String.TitleAddPatient);

                var patientList = FindViewById<RecyclerView>(Resource.Id.patientRecyclerView);
				DividerItemDecoration dividerItemDecoration = new DividerItemDecoration(patientList.Context, DividerItemDecoration.Vertical);
				dividerItemDecoration.Drawable = GetDrawable(Resource.Drawable.recycler_view_divier);
                // The list is bound directly to the shared User.Instance._unregisteredPatients
                // collection.
                var _addPatientAdapter = new PatientAddRecyclerViewAdapter(this, User.Instance._unregisteredPatients);
                patientList.SetAdapter(_addPatientAdapter);
				patientList.SetLayoutManager(new LinearLayoutManager(this) { Orientation = LinearLayoutManager.Vertical });
				patientList.AddItemDecoration(dividerItemDecoration);
                _addPatientAdapter.ItemClick += OnPatientSelected;
			}
			catch (Exception e)
			{
				Logger.Instance.Error(e, "Add Patient Listed Activity failed");
				StartActivity(typeof(ErrorPageActivity));
			}
		}

		/// <summary>
		/// Three routes: no encrypted ID means the patient still needs demographics; the user
		/// themselves, adult dependents and self entries skip consent; everyone else needs care
		/// authorization first. The first branch compares Relationship to "SELF" with exact case,
		/// so only that exact value sets registeringMyself to true.
		/// </summary>
		private void OnPatientSelected(object sender, Patient selectedPatient)
		{
			// For self registration we will not have a patientIdEncrypted so when they select self we need to make a call to get the 
			// registrationOptions to gather the demographic information needed for this member
			if (string.IsNullOrEmpty(selectedPatient.PatientIdEncrypted))
			{
				RetrievePatientDemographics(selectedPatient.Relationship == "SELF");
			}
            else if (selectedPatient.PatientIdEncrypted == User.Instance.PatientIdEncrypted || selectedPatient.IsAdultDependent || "SELF".Equals(selectedPatient.Relationship, StringComparison.OrdinalIgnoreCase))
            {
                // The flag is cleared because no consent was asked for these patients.
                selectedPatient.CareAuthorizationAccepted = false;
                RunOnUiThread(async () => await ActivatePatient(selectedPatient));
            }
            else
			{
                string careAuthTitle = Localize.TitleCareAuthorization.t(this);
                string careAuthText = Localize.TextCareAuthorization.t(this);
                // Server-supplied label and text replace the localized defaults, and each falls
                // back on its own when null.
                if (User.Instance._careAuthorization != null)
                {
                    careAuthTitle = User.Instance._careAuthorization.Label != null ? User.Instance._careAuthorization.Label : Localize.TitleCareAuthorization.t(this);
                    careAuthText = User.Instance._careAuthorization.Text != null ? User.Instance._careAuthorization.Text : Localize.TextCareAuthorization.t(this);
                }
                var careAuthDialog = new Alert(this, careAuthTitle, careAuthText);
                // Only agreeing records consent and adds the patient; Cancel just closes the
                // dialog.
                careAuthDialog.SetPositiveButton(Localize.ButtonIAgree.t(this), async () =>
                {
                    selectedPatient.CareAuthorizationAccepted = true;
                    await ActivatePatient(selectedPatient);
                });
                careAuthDialog.SetNegativeButton(GetString(Resource.String.ButtonCancel), null);
                careAuthDialog.Show();
            }
		}
		
		

		/// <summary>
		/// The registration options are fetched on a thread-pool thread, and the progress view and
		/// navigation are handled back on the UI thread.
		/// </summary>
		private void RetrievePatientDemographics(bool registeringMyself)
		{
			ProgressView progress = new ProgressView(this, Localize.AlertTitleRetrievingRegistrationOptions.t(this), Localize.TextPleaseWait.t(this));
            ThreadPool.QueueUserWorkItem(async (a) => {
                var response = await PatientRegistration.Instance.GetRegistrationOptions();
				
				RunOnUiThread(() =>
				{
					progress.Stop();
					if (response.Successful)
					{
						// The flag is stored on the PatientRegistration singleton before the
						// demographics screen starts, which is how that screen receives it.
						PatientRegistration.Instance._registeringMyself = registeringMyself;
						var intent = new Intent(this, typeof(AddPatientDemographicsActivity));
						StartActivity(intent);
					}
					else
					{
						MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.alert_app_system_error_title, response.Messages);
					}
				});
			});
		}

		/// <summary>
		/// Sends a one-item dependents list. On success it logs in again with the stored
		/// credentials and app version. It then looks up the patient by ContactId in
		/// User.Instance.Patients as that list stands after the login.
		/// </summary>
		private async Task ActivatePatient(Patient patientToActivate)
		{
			ServiceResponse addDependentResponse;
			// The progress view is disposed when the block ends, before any navigation or error
			// alert.
			using (new ProgressView(this, Localize.AlertTitleAddingPatient.t(this)))
			{
				var dependents = new List<Patient>();
				dependents.Add(patientToActivate);
				addDependentResponse = await new Registration().AddUnRegisteredDependents(dependents);
				if (addDependentResponse.Successful)
				{
					await new UserAccount().LogIn(User.Instance.UserName, User.Instance.Password, AppInfo.GetAppVersion());
				}
			}

			if (addDependentResponse.Successful)
			{
				RunOnUiThread(() =>
				{
					Intent tempIntent = new Intent(this, typeof(DependentsActivity));
					// ClearTop with SingleTop returns to an existing DependentsActivity in the
					// back stack, removing the activities above it, including this one.
					tempIntent.SetFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);

					var activatedPatient = User.Instance.Patients.Find(p => p.ContactId == patientToActivate.ContactId);
					// The patient ID extra is added only when the lookup by ContactId finds a
					// match.
					if(activatedPatient != null)
                    {
						tempIntent.PutExtra(ApplicationSession.EXTRA_PATIENT_ID_ENCRYPTED, activatedPatient.PatientIdEncrypted);
					}
					
					StartActivity(tempIntent);
				});
			}
			else
			{
				// A failed add shows the server's messages and leaves the user on this list.
				MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.alert_app_system_error_title, addDependentResponse.Messages);
			}
		}

	}
}
