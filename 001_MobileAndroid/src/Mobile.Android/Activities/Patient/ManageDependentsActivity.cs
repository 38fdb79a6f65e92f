/*
 * Lists dependents that are not yet registered, lets the user add more and pick some, and submits
 * the picked ones for activation. OnCreate wires the views and starts
 * Registration.GetUnRegisteredDependents. The screen is fed from the shared
 * User.Instance._unregisteredPatients list, not from the response, and SetDependents rebuilds the
 * view from it. A new dependent comes back from DependentAddActivity as JSON in OnActivityResult.
 * If its name and birth date are not already listed, it is appended to both the full list and the
 * selection. The Activate button sends _selectedDependents to AddUnRegisteredDependents and closes
 * the screen on success.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using AndroidX.RecyclerView.Widget;
using Mobile.Android.Adapters;
using Mobile.Android.UIUtilities;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.DOL.Common;
using Mobile.Util.Common;
using Mobile.Util.Common.Localization;
using Mobile.Util.Common.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace Mobile.Android
{
    [Activity(Theme = "@style/DORVINIXTheme.NoActionBar", Exported = false, ScreenOrientation = global::Android.Content.PM.ScreenOrientation.Portrait)]
    public class ManageDependentsActivity : BaseActivity
    {
        //-------------------------------------------
        // Member Data
        //-------------------------------------------

        private readonly int            REQUEST_CODE_ADD_DEPENDENT = 1;

        /// <summary>
        /// This is the same list instance as User.Instance._unregisteredPatients, assigned in
        /// SetDependents or created for both in OnActivityResult. Adding to it therefore also
        /// changes the shared user data.
        /// </summary>
        private List<Patient>           _dependents;
        /// <summary>
        /// The picked dependents handed to the adapter and to activation. It starts empty and gains
        /// each newly added dependent. It is replaced as a whole whenever the adapter's ItemClick
        /// reports a selection.
        /// </summary>
        private List<Patient>           _selectedDependents = new List<Patient>();

#pragma warning disable CS0108
        private RecyclerView                      _dependentsList;
#pragma warning restore CS0108
        private TextView                _noDependents;

        private ManageDependentsRecyclerViewAdapter _dependentsListAdapter;
        private DividerItemDecoration               _dividerDecorator;

        private LinearLayout            _addDependent;
        private ImageView               _addDivider;

        private Button _activateDependents;

        //-------------------------------------------
        // Methods
        //-------------------------------------------

        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                base.OnCreate(bundle);
                SetContentView(Resource.Layout.activity_wizard_manage_dependents);

                // Get the toolbar using the support action bar
                Toolbar tbToolbar = FindViewById<Toolbar>(Resource.Id.tbToolbar);
                SetSupportActionBar(tbToolbar);

                // Always show the button in support tool bar 
                SupportActionBar.SetDisplayShowHomeEnabled(true);
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);

                // Always set the title
                SupportActionBar.SetTitle(Resource.String.dependents_dependents_title);


#pragma warning disable CS0618
                _noDependents = FindViewById<TextView>(Resource.Id.tvNoDependents);
#pragma warning restore CS0618

#pragma warning disable CS0618
                _dependentsList = FindViewById<RecyclerView>(Resource.Id.rvDependents);
#pragma warning restore CS0618

                _addDependent = FindViewById<LinearLayout>(Resource.Id.lnAdd);
                _addDependent.Click += delegate
                {
                    OnAddClicked();
                };

#pragma warning disable CS0618
                _addDivider = FindViewById<ImageView>(Resource.Id.ivAddDivider);
#pragma warning restore CS0618

#pragma warning disable CS0618
                _activateDependents = FindViewById<Button>(Resource.Id.bActivateDependents);
#pragma warning restore CS0618
					
                // The async handler runs after OnCreate has returned, so the surrounding try/catch
                // does not cover failures from ActivateDependents.
                _activateDependents.Click += async delegate 
                {
                    await OnActivateClicked();
                };
	

                // The fetch is started without waiting for it. OnResume therefore first shows
                // whatever User.Instance already holds, and the fetch calls SetDependents again
                // once it succeeds.
                RunOnUiThread(async () => { await GetUnRegisteredDependents(); });

            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Load Unregistered dependent page failed");
                StartActivity(typeof(ErrorPageActivity));
            }
            
        }

        private async Task OnActivateClicked()
        {
            await ActivateDependents();
        }

        protected override void OnResume()
        {
            try
            {
                base.OnResume();
                // Rebuilds the view from the shared list on every resume. When returning from the
                // add screen, OnActivityResult runs before this, so the newly appended dependent
                // is drawn here too.
                SetDependents();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Resume dependent view failed");
            }
        }

        protected override void OnPause()
        {
            base.OnPause();
        }

        protected override void OnStart()
        {
            base.OnStart();
        }

        protected override void OnStop()
        {
            base.OnStop();
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // Only a successful result for this request code is handled. A cancelled add or any
            // other result is ignored.
            if (requestCode == REQUEST_CODE_ADD_DEPENDENT && resultCode == Result.Ok)
            {
                try
                {
                    // Extract the patient object and add to the dependent List
                    string dependent = data.GetStringExtra(ApplicationSession.EXTRA_PATIENT_DEPENDENT_FOR_MANAGE);
                    if (!string.IsNullOrWhiteSpace(dependent))
                    {
                        Patient patient = JsonConvert.DeserializeObject<Patient>(dependent);
                        if (patient != null)
                        {
                            if (_dependents == null)
                            {
                                // If no list exists yet, one new list is assigned to both this
                                // screen and User.Instance, so later SetDependents calls still see
                                // the added dependent.
                                _dependents = User.Instance._unregisteredPatients = new List<Patient>();
                            }
                            if (ContainsDependent(patient))
                            {
                                MessageAlert.ShowAlertOk(this, Resource.String.dependents_duplicate_title, Resource.String.dependents_duplicate);
                            }
                            else
                            {
                                _dependents.Add(patient);
                                // A newly added dependent is preselected for activation.
                                _selectedDependents.Add(patient);
                                SetAdapter();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ex, "Add Dependent Failed");
                }
            }
        }

        public void OnAddClicked()
        {
            try 
            { 
                var intent = new Intent(this, typeof(DependentAddActivity));
                intent.PutExtra(ApplicationSession.EXTRA_ADD_DEPENDENT_FROM_MANAGE, true);
                // The extra tells DependentAddActivity it was opened from this screen. The request
                // code routes its result back to OnActivityResult.
                StartActivityForResult(intent, REQUEST_CODE_ADD_DEPENDENT);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Open Add dependent failed");
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
        }

        //-------------------------------------------
        // Methods
        //-------------------------------------------

        public override void OnBackPressed()
        {
            this.GoBackRequested();
        }

        private async Task GetUnRegisteredDependents()
        {
            ServiceResponse response;
            Registration registration = new Registration();

            // The using block disposes the progress view as soon as the call completes, before the
            // response is checked. The spinner is therefore gone before any error alert appears.
            using (ProgressView pv = new ProgressView(this, LocalizationExtensions.t(Localize.AlertTitleGettingDependentInfo, this)))
            {
                response = await registration.GetUnRegisteredDependents();
            }

            if (response.Successful)
            {
                // On success the screen reads User.Instance again; the response content itself is
                // not read here.
                SetDependents();
            }
            else
            {
                MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.register_error_title, response.Messages);
            }
        }

        /// <summary>
        /// A null or empty list shows the "no dependents" text and hides the list. A non-empty list
        /// does the reverse and rebinds the adapter. The add button is hidden when the plan
        /// disallows dependents, and nothing here shows it again.
        /// </summary>
        private void SetDependents()
        {
            try
            {
                User usr = User.Instance;
                _dependents = usr._unregisteredPatients;

                if (_dependents != null && _dependents.Count > 0)
                {
                    _noDependents.Visibility = ViewStates.Gone;
                    _dependentsList.Visibility = ViewStates.Visible;
                    SetAdapter();
                }
                else
                {
                    _noDependents.Visibility = ViewStates.Visible;
                    _dependentsList.Visibility = ViewStates.Gone;
                }

                if (!usr._planInfo.CanAddDependents) { HideAddDependentButton(); }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Load dependents failed");
            }
        }

        private void HideAddDependentButton()
        {
            _addDependent.Visibility = ViewStates.Gone;
            _addDivider.Visibility = ViewStates.Gone;
        }

        private async Task ActivateDependents()
        {
            ServiceResponse response;
            Registration registration = new Registration();

            // The using block closes the progress view before the result is examined.
            using (ProgressView pv = new ProgressView(this, GetString(Resource.String.register_create_title)))
            {
                response = await registration.AddUnRegisteredDependents(_selectedDependents);
            }

            if (response.Successful)
            {
                // The screen closes only on success. On failure it stays open with the current
                // selection unchanged.
                this.Finish();
            }
            else
            {
                MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.register_error_title, response.Messages);
            }
        }

        private void OnDependentSelected(object sender, List<Patient> e)
        {
			// The adapter reports the complete current selection, so replacing the list is enough.
			_selectedDependents = e;
        }

        /// <summary>
        /// The first call creates the divider and the adapter with both lists. Later calls reattach
        /// the adapter, pass it the current lists, and redraw every row.
        /// </summary>
        private void SetAdapter()
        {
            if (_dependentsListAdapter == null)
            {
                _dividerDecorator = new DividerItemDecoration(this, DividerItemDecoration.Vertical);
                _dividerDecorator.Drawable = GetDrawable(Resource.Drawable.list_item_decor_dolla_gray);
                _dependentsListAdapter = new ManageDependentsRecyclerViewAdapter(this, _dependents, _selectedDependents);
                _dependentsList.SetAdapter(_dependentsListAdapter);
                _dependentsList.SetLayoutManager(new LinearLayoutManager(this) { Orientation = OrientationHelper.Vertical });
                _dependentsList.AddItemDecoration(_dividerDecorator);
                _dependentsListAdapter.ItemClick += OnDependentSelected;
            }
            else
            {
                _dependentsList.SetAdapter(_dependentsListAdapter);
                _dependentsList.SetLayoutManager(new LinearLayoutManager(this) { Orientation = OrientationHelper.Vertical });
                _dependentsList.AddItemDecoration(_dividerDecorator);
                _dependentsListAdapter.SetItems(_dependents, _selectedDependents);
                _dependentsListAdapter.NotifyDataSetChanged();
            }
        }

        /// <summary>
        /// A dependent counts as a duplicate when DisplayName matches exactly (the == comparison is
        /// case-sensitive) and DateTime.Compare returns 0, which means equal ticks. For example,
        /// the same name with birth dates one day apart is not a duplicate. Two names that differ
        /// only in case are not duplicates either.
        /// </summary>
        private bool ContainsDependent(Patient newDependent)
        {
			foreach( var dep in _dependents )
			{
                int compareTo = DateTime.Compare(dep.DateOfBirth, newDependent.DateOfBirth);
                if (dep.DisplayName == newDependent.DisplayName && compareTo == 0)
				{
					return true;
				}
			}

			return false;
        }
    }
}
