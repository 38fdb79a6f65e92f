/*
 * Shows the signed-in user's own patient record and their dependents in a list, and routes to add,
 * profile, remove and invite screens. Each resume reloads dependents and unregistered dependents
 * from the registration service, then rebuilds the list adapter from the shared User singleton. On
 * the first resume, and after the setup wizard, it may push the user to an add-patient screen.
 * Tapping a row opens a profile, long-pressing removes the association after confirmation, and the
 * adapter's invite event opens an email dialog whose Send button stays disabled until the address
 * validates.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using Mobile.Android.UIUtilities;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.DOL.Common;

using Mobile.Util.Common.Logging;
using Mobile.Util.Common.Localization;

using Newtonsoft.Json;

using static Mobile.Android.BaseActivity;

namespace Mobile.Android
{
    [Activity(ScreenOrientation = ScreenOrientation.Portrait, Theme = "@style/DORVINIXTheme.NoActionBar", Exported = false)]
    public class DependentsActivity : BaseActivity
    {
        /// <summary>
        /// Request code that OnActivityResult matches before reading a changed profile picture from
        /// the returned data.
        /// </summary>
        private readonly int UPDATE_CHANGES_PICTURE = 100;
        /// <summary>
        /// Cleared on the first OnResume, so the forced navigation there happens once and not when
        /// the user comes back with the back button.
        /// </summary>
        private bool _firstLoad = true;
        /// <summary>
        /// Rows shown by the adapter, with the user's own patient inserted first by SetDependents;
        /// null until the first successful load.
        /// </summary>
        private List<Patient> _dependents;
        private PlanInfo _planInfo;
        /// <summary>
        /// Read from the launching intent in OnCreate; makes the first resume open the demographics
        /// form instead of checking whether any patients exist.
        /// </summary>
        private bool _forceAddPatient;
        /// <summary>
        /// Set by OnNewIntent when the new intent carries no patient id; OnResume consumes and
        /// clears it after the next load.
        /// </summary>
        private bool _offerListedDependents;

        private IMenuItem menuItemAdd;

        private ListView _dependentsList;
        private TextView _noDependents;

        private DependentListAdapter _dependentsListAdapter;
        protected override void OnCreate (Bundle bundle)
        {
            try
            {
                base.OnCreate (bundle);

                SetContentView (Resource.Layout.DependentsActivity);

                var toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar> (Resource.Id.toolbarLayout);
                SetSupportActionBar (toolbar);

                SupportActionBar.SetDisplayShowHomeEnabled (true);
                SupportActionBar.SetDisplayHomeAsUpEnabled (true);
                SupportActionBar.SetTitle (Resource.String.Dependents_Title);

                _noDependents = FindViewById<TextView> (Resource.Id.noDependents);
                _dependentsList = FindViewById<ListView>(Resource.Id.dependentsList);
                _dependentsList.ItemLongClick += OnLongClickListItem;

                // Only the intent that created the activity is read here; OnNewIntent does not
                // update this flag.
                _forceAddPatient = Intent.GetBooleanExtra(ApplicationSession.EXTRA_FORCE_ADD_PATIENT, false);
            }
            catch (Exception ex)
            {
                // Any failure while building the screen is logged and sends the user to the error
                // page instead of leaving a half-built view.
                Logger.Instance.Error(ex, "Load dependent page failed");
                StartActivity ( typeof(ErrorPageActivity));
            }
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            // A patient id means a patient was just added or chosen; no id means the setup wizard
            // finished (see the else branch).
            var patientIdEncrypted = intent.GetStringExtra(ApplicationSession.EXTRA_PATIENT_ID_ENCRYPTED);            
            if (!string.IsNullOrEmpty(patientIdEncrypted))
            {
                var patient = User.Instance.Patients.Find(p => p.PatientIdEncrypted == patientIdEncrypted);
                if (patient != null)
                {
                    // Only minors or the signed-in user's own record are sent on to profile
                    // completion; adults who are dependents are skipped.
                    if (patient.Is18 == false || patient.PatientIdEncrypted == User.Instance.PatientIdEncrypted)
                    {
                        // A patient already known to the User singleton whose profile is
                        // incomplete is sent to the details screen in setup-wizard mode. An
                        // unknown id, or a profile that needs no update, does nothing.
                        if (patient.MustUpdateProfile)
                        {
                            var intentProfile = new Intent(this.ApplicationContext, typeof(PatientDetailsActivity));
                            intentProfile.PutExtra(ApplicationSession.EXTRA_SETUP_WIZARD, true);
                            intentProfile.PutExtra(ApplicationSession.EXTRA_PATIENT_ID_ENCRYPTED, patientIdEncrypted);
                            intentProfile.PutExtra(ApplicationSession.EXTRA_IS_CHILD, patient.Is18 == false);
                            intentProfile.PutExtra(ApplicationSession.EXTRA_PROFILE_PICTURE_URL, patient.ProfilePictureUrl);
                            // True for anyone other than the signed-in user, so the details screen
                            // can tell a dependent from the account owner.
                            intentProfile.PutExtra(ApplicationSession.EXTRA_IS_DEPENDENT, patientIdEncrypted != User.Instance.PatientIdEncrypted);
                            this.StartActivity(intentProfile);
                        }                        
                    }
                }
            }
            else _offerListedDependents = true; // end of the setup wizard: offer the listed dependents once the list is loaded
        }

        protected override void OnResume ()
        {            
            try
            {
                base.OnResume ();
                // The load and the follow-up navigation run as one async lambda on the UI thread,
                // so the checks below see the data fetched by GetDependentInfo.
                RunOnUiThread(async () => {
                    await GetDependentInfo();
                    // Opens the manage screen after the wizard only if unregistered dependents
                    // exist; the flag is cleared either way, so this happens at most once per
                    // wizard finish.
                    if (_offerListedDependents && User.Instance._unregisteredPatients?.Count > 0) StartActivity(typeof(ManageDependentsActivity));
                    _offerListedDependents = false;

                    //Force user to AddPatient page if this is a new client.
                    //Only for first load, no force for when this activity was on resume from back button.
                    if(_firstLoad)
                    {
                        _firstLoad = false;
                        // A new client goes straight to the demographics form with the force flag
                        // passed on; otherwise the add screen opens only when the user has no
                        // patients.
                        if (_forceAddPatient)
                        {
                            var intent = new Intent(this, typeof(AddPatientDemographicsActivity));
                            intent.PutExtra(ApplicationSession.EXTRA_FORCE_ADD_PATIENT, true);
                            StartActivity(intent);
                        }
                        else
                        {
                            if (User.Instance.Patients.Count == 0)
                            {
                                // Same choice as OnAddClicked: a pick-list when unregistered
                                // dependents exist, otherwise the plain add screen.
                                if (User.Instance._unregisteredPatients?.Count > 0)
                                {
                                    //Load the list of patients to add
                                    StartActivity(typeof(AddPatientListedActivity));
                                }
                                else
                                {
                                    StartActivity(typeof(AddPatientActivity));
                                }
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Resume dependent view failed");
            }
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // Results for other request codes, and cancelled results, are ignored apart from the
            // base call.
            if (requestCode == UPDATE_CHANGES_PICTURE)
            {
                if (resultCode == Result.Ok)
                {
                    try
                    {
                        var patientId = data.GetStringExtra(ApplicationSession.EXTRA_PATIENT_ID_ENCRYPTED);
                        var newPatientPicture = data.GetStringExtra(ApplicationSession.EXTRA_PROFILE_PICTURE_URL);
                        // Both extras must be non-blank; the matching row's picture URL is changed
                        // in place on the shared Patient object, not reloaded from the service.
                        if (!string.IsNullOrWhiteSpace(patientId) && !string.IsNullOrWhiteSpace(newPatientPicture))
                        {
                            // Throws if _dependents is still null, which the catch below logs.
                            var dependent = _dependents.Find(p => p.PatientIdEncrypted == patientId);
                            if (dependent != null)
                            {
                                dependent.ProfilePictureUrl = newPatientPicture;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error(ex, "Update chages in profile picture failed");
                    }
                }
            }
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Mobile.Android.Resource.Menu.dependents_menu, menu);
            // Kept so the add action can be reached after the menu is inflated.
            menuItemAdd = menu.FindItem(Mobile.Android.Resource.Id.action_add);

            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Mobile.Android.Resource.Id.action_add:
                    // Returning true marks the add action as handled; other items fall through to
                    // the base handler.
                    OnAddClicked();
                    return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        public void OnAddClicked()
        {
            //Load the list of patients to add

            if (User.Instance._unregisteredPatients?.Count > 0)
            {
                StartActivity(typeof(AddPatientListedActivity));
            }
            else
            {
                StartActivity(typeof(AddPatientActivity));
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
        }

        public override void OnBackPressed()
        {
            // Delegates to the base activity's navigation instead of the default back behaviour.
            GoBackRequested();
        }

        private async Task GetDependentInfo()
        {
            var regSvc = new Registration();

            ServiceResponse srDependents;
            ServiceResponse sr;
            // Both service calls run inside one progress view, which is disposed before any alert
            // is shown.
            using (new ProgressView(this, LocalizationExtensions.t(Localize.AlertTitleGettingDependentInfo, this)))
            {
                srDependents = await regSvc.GetDependentsInfo(User.Instance.PatientIdEncrypted);
                sr = await regSvc.GetUnRegisteredDependents();
            }

            // The list is rebuilt only when the dependents call succeeds. A failed
            // unregistered-dependents call is reported only in that case; if both fail, only the
            // dependents error is shown.
            if (srDependents.Successful)
            {
                SetDependents();
                if (!sr.Successful)
                {
                    MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.Service_ErrorTitle, sr.Messages);
                }
            }
            else
            {
                MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.Service_ErrorTitle, srDependents.Messages);
            }
        }

        private void SetDependents()
        {
            try
            {
                var user = Mobile.BLL.Common.BusinessObjects.User.Instance;
                // Takes the dependents list from the User singleton; the user's own patient is
                // then put at index 0, so it is the first row.
                _dependents = user.UserDependents;
                _planInfo = user._planInfo;

                // reinsert the patient at the head of the list
                if (user.UserPatient != null)
                {
                    _dependents.Insert(0, user.UserPatient);
                }

                if (_dependents != null && _dependents.Count > 0)
                {
                    _noDependents.Visibility = ViewStates.Gone;
                    _dependentsList.Visibility = ViewStates.Visible;

                    // A new adapter is built on every load, and the invite handler is attached to
                    // that new instance.
                    _dependentsListAdapter = new DependentListAdapter(this, _dependents);
                    _dependentsList.Adapter = _dependentsListAdapter;
                    _dependentsListAdapter.SendInviteRequest += OnSendInviteRequested;

                    // Removing before adding keeps exactly one click handler, since this method
                    // runs on every resume and after each removal.
                    _dependentsList.ItemClick -= OnListItemClick;
                    _dependentsList.ItemClick += OnListItemClick;
                }
                else
                {
                    // With nothing to show, the list is hidden and the empty-state text is
                    // displayed.
                    _noDependents.Visibility = ViewStates.Visible;
                    _dependentsList.Visibility = ViewStates.Gone;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Load dependents failed");
            }
        }

        /// <summary>
        /// Decides whether a tapped row opens the profile. The user's own row always opens. A
        /// primary or adult row belonging to someone else does not; for example, an adult dependent
        /// with a different id does nothing. A non-primary minor opens. A null patient does
        /// nothing.
        /// </summary>
        private void SetUpClickableRow(Patient patient)
        {
            bool showPatientProfile = true;
            if (patient != null)
            {
                if(patient.IsPrimary)
                {
                    if(patient.PatientIdEncrypted != User.Instance.PatientIdEncrypted)
                    {
                        showPatientProfile = false;
                    }
                } else if(patient.Is18)
                {
                    if (patient.PatientIdEncrypted != User.Instance.PatientIdEncrypted)
                    {
                        showPatientProfile = false;
                    }
                }

                if (showPatientProfile)
                {
                    OnProfileInfoRequested(patient);
                }
            }
        }

        private void OnListItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            // The row is taken from the adapter by the clicked position, matching the order of
            // _dependents.
            var patient = _dependentsListAdapter[e.Position];
            SetUpClickableRow(patient);
        }

        private void OnLongClickListItem(object sender, AdapterView.ItemLongClickEventArgs e)//do delete dependent request
        {
            try
            {
                // A long press asks for confirmation, naming the patient. Only the Remove button
                // starts the service call; Cancel closes the dialog.
                Patient selectedPatient = _dependentsListAdapter[e.Position];
                if (selectedPatient != null)
                {
                    var alert = new Alert(this, LocalizationExtensions.t(Localize.AlertTitleRemovePatient, this), string.Format(LocalizationExtensions.t(Localize.TextRemovePatient, this), selectedPatient.DisplayName));
                    alert.SetPositiveButton(GetString(Resource.String.Common_Remove), async () => 
                    {
                        await RemovePatient(selectedPatient); 
                    });
                    alert.SetNegativeButton(GetString(Resource.String.Common_Cancel), null);
                    alert.Show ();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Delete dependent failed");
            }
        }

        private async Task RemovePatient(Patient selectedPatient)
        {
            ServiceResponse sr;
            using (new ProgressView(this, GetString(Resource.String.Common_RemovingPatient), GetString(Resource.String.Common_SendingRemoveRequest)))
            {
                // The association is removed on the server first; a failure shows the service
                // error and leaves the list unchanged.
                sr = await Registration.RemoveAssociation(selectedPatient.PatientIdEncrypted);
            }

            if (sr.Successful)
            {
                // If the signed-in user removed their own record, the account is refreshed by
                // logging in again with the stored credentials before the list is reloaded.
                if (selectedPatient.PatientIdEncrypted == Mobile.BLL.Common.BusinessObjects.User.Instance.PatientIdEncrypted)
                {
                    //Refresh user, SERVER REMOVE PRIMARY USER FROM LIST INSTEAD OF PATIENT MARKING AS REMOVED
                    using (new ProgressView(this, LocalizationExtensions.t(Localize.AlertTitleGettingDependentInfo, this)))
                    {
                        var userAccount = new UserAccount();
                        await userAccount.LogIn(Mobile.BLL.Common.BusinessObjects.User.Instance.UserName, Mobile.BLL.Common.BusinessObjects.User.Instance.Password, Mobile.Util.Common.AppInfo.GetAppVersion(), false, null);
                    }
                }
                // Reloads both lists so the removed row disappears and the adapter is rebuilt.
                await GetDependentInfo();
            }
            else
            {
                MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.Service_ErrorTitle, sr.Messages);
            }
        }

        private void OnProfileInfoRequested(Patient patient)
        {
            try
            {
                var intent = new Intent(this, typeof(ProfileActivity));
                // The patient is passed as JSON in an extra, so the profile screen must
                // deserialize it with a compatible Patient shape.
                intent.PutExtra(ApplicationSession.EXTRA_PATIENT_PROFILE, JsonConvert.SerializeObject(patient));
                StartActivity(intent);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Load profile activity failed");
            }
        }

        /// <summary>
        /// Invoked by the adapter's invite event. Builds an alert with an email field, sends the
        /// invite on Send and hides the keyboard on either button.
        /// </summary>
        private void OnSendInviteRequested(Patient patient)
        {
            try
            {
                AlertDialog.Builder alert = new AlertDialog.Builder(new ContextThemeWrapper(this, Resource.Style.AppTheme_Dialog_Alert));
                alert.SetTitle(GetString(Resource.String.AdultDependent_Invite));
                alert.SetMessage($"{string.Format(GetString(Resource.String.AdultDependent_AddPatientDetails), patient.DisplayName)}");

                var container = new FrameLayout(this);
                EditText input = new EditText(this);

                input.InputType = global::Android.Text.InputTypes.TextVariationEmailAddress | global::Android.Text.InputTypes.ClassText;
                FrameLayout.LayoutParams frameLayoutParams = new FrameLayout.LayoutParams(
                    FrameLayout.LayoutParams.MatchParent,
                    FrameLayout.LayoutParams.WrapContent);
                // A 20 dp side margin converted to pixels and rounded by adding 0.5 before
                // truncating; for example, density 2.625 gives 52.5 + 0.5 = 53 px.
                frameLayoutParams.SetMargins((int)(20 * Resources.DisplayMetrics.Density + 0.5f), 0,
                    (int)(20 * Resources.DisplayMetrics.Density + 0.5f),0);

                input.LayoutParameters = frameLayoutParams;
                container.AddView(input);

                alert.SetView(container);

                // The same input method manager is used to force the keyboard open at the end and
                // to hide it from either button.
                var imm = (global::Android.Views.InputMethods.InputMethodManager)GetSystemService(Context.InputMethodService);

                alert.SetPositiveButton(GetString(Resource.String.common_send), async (sender, e) =>
                {
                    imm.HideSoftInputFromWindow(input.WindowToken, global::Android.Views.InputMethods.HideSoftInputFlags.None);
                    // The raw field text is sent; the Send button can only be pressed once
                    // validation has enabled it.
                    await OnSendEmailClicked(patient.PatientIdEncrypted, input.Text);
                });

                alert.SetNegativeButton(GetString(Resource.String.Common_Cancel), (sender, e) =>
                {
                    imm.HideSoftInputFromWindow(input.WindowToken, global::Android.Views.InputMethods.HideSoftInputFlags.None);
                });

                var dlg = alert.Create();
                // The dialog's buttons can only be fetched after Show, so disabling Send must
                // follow it.
                dlg.Show();
                //Disable email send button
                dlg.GetButton((int)DialogButtonType.Positive).Enabled = false;
                //Add Validation for Email
                input.TextChanged += (sender, e) =>
                {
                    // Re-validated on every keystroke: Send is enabled only while the address has
                    // no validation errors, and disabled again if it later becomes invalid.
                    var validate = Registration.ValidateEmailAddress(input.Text);
                    if (!validate.HasErrors())
                    {
                        dlg.GetButton((int)DialogButtonType.Positive).Enabled = true;
                    }
                    else
                    {
                        dlg.GetButton((int)DialogButtonType.Positive).Enabled = false;
                    }
                };

                imm.ToggleSoftInput(global::Android.Views.InputMethods.ShowFlags.Forced, global::Android.Views.InputMethods.HideSoftInputFlags.None);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Send invite failed");
            }
        }

        /// <summary>
        /// Sends the invite inside a progress view; success shows nothing, a failed response shows
        /// the service error, and exceptions are logged.
        /// </summary>
        private async Task OnSendEmailClicked(string patientIdEncrypted, string email)
        {
            try
            {
                var action = GetString(Resource.String.AdultDependent_Invite);
                var detail = GetString(Resource.String.AdultDependent_SendingInvite);
                ServiceResponse sr;
                using (new ProgressView(this, action, detail))
                {
                    sr = await Registration.InviteAdultDependent(email, patientIdEncrypted);
                }

                if (!sr.Successful)
                {
                    MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.Service_ErrorTitle, sr.Messages);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Email click failed");
            }
        }
    }
}
