/*
 * Shows the on-demand providers for a state and service line passed in the launching intent, lets
 * the user narrow them by medical specialty, and returns the chosen provider to the caller as
 * JSON. OnCreate sets up the toolbar and views. OnResume then fetches specialties and providers,
 * in that order, under a progress view, but only while the full provider list is still null. The
 * specialty list gets an extra "Any Specialty" entry at index 0, which the selection handler
 * treats as clearing the filter. The filtered list is shared by the adapter and the click handler,
 * so list positions index straight into it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;

using AndroidX.AppCompat.App;

using Mobile.BLL.Common.BusinessObjects;
using Newtonsoft.Json;

using Mobile.DOL.Common;
using Mobile.Util.Common.Localization;
using Mobile.Util.Common.Logging;

namespace Mobile.Android
{
    //Page to select an on-demand provider
    [Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
    public class SelectProviderActivity : BaseActivity
    {
        /// <summary>
        /// Sentinel specialty name. It is the default filter, it is inserted at index 0 of the
        /// specialties, and it is matched by exact string equality in OnSpecialtySelected.
        /// </summary>
        static readonly string TEXT_ANY_SPECIALTY = "Any Specialty";

        /// <summary>
        /// Full list as returned by the server; non-null only after a successful GetProviders.
        /// </summary>
        private List<Provider> _providersSource;
        /// <summary>
        /// Subset currently shown; it is the same instance as the full list when no filter applies,
        /// and a new FindAll list otherwise.
        /// </summary>
        private List<Provider> _providerSourceFiltered;
        /// <summary>
        /// Specialties with the sentinel at index 0; stays null until GetMedicalSpecialties
        /// succeeds.
        /// </summary>
        private List<MedicalSpecialty> _medicalSpecialties;
        private SelectProviderListAdapter _providerAdapter;
        private ListView listView;
        private TextView _filter;
        private TextView _txtMessage;
        private string _selectedFilter;

        /// <summary>
        /// The setter stores the raw specialty name and the getter returns it wrapped in the
        /// localized format string, so the label shows the formatted text while filtering uses the
        /// raw name.
        /// </summary>
        private string FilterName
        {
            get
            {
                return string.Format(Localize.TextMedicalSpecialtyFilterFormat.t(this), _selectedFilter);
            }
            set
            {
                _selectedFilter = value;
            }
        }

        /// <summary>
        /// State and service line come from intent extras in OnCreate and are passed unchanged to
        /// GetOnDemandProviders; a missing extra gives null.
        /// </summary>
        private string state;
        private string serviceLine;

        //On create
        protected override void OnCreate(Bundle bundle)
        {
            // Any failure during setup is logged and opens the error page.
            try
            {
                base.OnCreate(bundle);

                //Content View
                SetContentView(Resource.Layout.list_select_provider);

                var toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
                SetSupportActionBar(toolbar);

                SupportActionBar.SetTitle(Resource.String.On_Demand_Doctors);
                SupportActionBar.SetDisplayShowHomeEnabled(true);
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);

                state = Intent.GetStringExtra(ApplicationSession.EXTRA_VISIT_PROVIDER_STATE);
                serviceLine = Intent.GetStringExtra(ApplicationSession.EXTRA_VISIT_PROVIDER_SERVICE_LINE);

                // Set before the label is filled so the first label reads as the unfiltered
                // choice.
                FilterName = TEXT_ANY_SPECIALTY;

                _filter = FindViewById<TextView>(Resource.Id.tvFilter);
                _filter.Text = FilterName;

                listView = FindViewById<ListView>(Resource.Id.listView1);

                _txtMessage = FindViewById<TextView>(Resource.Id.textView1);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Failed to load select medication page.");

                StartActivity(typeof(ErrorPageActivity));
            }
        }

        protected override void OnResume()
        {
            base.OnResume();

            // A successful load leaves the full list non-null, so returning from another screen
            // keeps the loaded list; a failed load leaves it null and the fetch runs again on the
            // next resume.
            if (_providersSource == null)
            {
                RunOnUiThread(async () =>
                {
                    string pvTitle = GetString(Resource.String.PVTitle_DoctorsOnCall);
                    string pvDesc = GetString(Resource.String.DetailsUpdate);

                    // Both awaits sit inside the using, so the progress view stays up until both
                    // requests finish and is disposed afterwards.
                    using (new UIUtilities.ProgressView(this, pvTitle, pvDesc))
                    {
                        await GetMedicalSpecialties();
                        await GetProviders();
                    }
                });
            }
        }

        //Option menu create
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.select_provider, menu);
            return base.OnCreateOptionsMenu(menu);
        }

        //On optioni item is selected
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            //Choices: filter
            switch (item.ItemId)
            {
                case Resource.Id.btnFilter:
                    OnFilterButtonClicked();
                    return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        private void OnFilterButtonClicked()
        {
            // After a successful fetch the list always holds at least the sentinel, so in practice
            // this alert appears when specialties did not load.
            if (_medicalSpecialties == null || _medicalSpecialties.Count == 0)
            {
                UIUtilities.MessageAlert.ShowAlertOk(this, Localize.AlertTitleNothingToFilter.t(this), Localize.TextNoMedicalSpecialities.t(this));
            }
            else
            {
                ShowMedicalSpecialtiesDialog();
            }
        }

        //Show medical specialties dialog
        private void ShowMedicalSpecialtiesDialog()
        {
            try
            {
                global::Android.App.AlertDialog.Builder alert = new global::Android.App.AlertDialog.Builder(new global::Android.Views.ContextThemeWrapper(this, Resource.Style.Theme_AppCompat_Light_Dialog_Alert));

                alert.SetTitle(Resource.String.TitleSelectSpecialty);

                // Names are projected in list order, so the index the dialog reports in e.Which is
                // also the index into _medicalSpecialties.
                var categories = _medicalSpecialties.Select(x => x.SpecialtyName).ToArray();
                ArrayAdapter<String> adapter = new ArrayAdapter<string>(this, global::Android.Resource.Layout.SimpleListItem1, categories);
                alert.SetAdapter(adapter, OnSpecialtySelected);

                alert.Create().Show();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Create dialog failed");
            }
        }

        private void OnSpecialtySelected(object sender, DialogClickEventArgs e)
        {
            try
            {
                // e.Which is the tapped row in the dialog, which lines up with the specialty list
                // because the adapter was built from it.
                MedicalSpecialty specialty = _medicalSpecialties[e.Which];

                FilterName = specialty.SpecialtyName;
                _filter.Text = FilterName;

                // Choosing the sentinel restores the full list by sharing the instance rather than
                // copying it.
                if (TEXT_ANY_SPECIALTY.Equals(specialty.SpecialtyName))
                {
                    _providerSourceFiltered = _providersSource;
                }
                else
                {
                    // Keeps providers whose Specialties contains the selected name. For example,
                    // choosing "Cardiology" keeps only providers whose Specialties contain
                    // "Cardiology".
                    _providerSourceFiltered = _providersSource.FindAll(p => p.Specialties.Contains(specialty.SpecialtyName));
                }

                // The adapter holds its own list reference, so it must be swapped before
                // NotifyDataSetChanged redraws the rows.
                _providerAdapter.SetList(_providerSourceFiltered);
                _providerAdapter.NotifyDataSetChanged();

                // An empty result hides the list and shows the message view instead; otherwise the
                // reverse.
                if (_providerSourceFiltered.Count == 0)
                {
                    listView.Visibility = ViewStates.Gone;
                    _txtMessage.Visibility = ViewStates.Visible;
                }
                else
                {
                    listView.Visibility = ViewStates.Visible;
                    _txtMessage.Visibility = ViewStates.Gone;
                }

                Logger.Instance.Debug("Selected filter: {0}", specialty.SpecialtyName);

            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Open select medication allergies");
            }
        }

        private async Task GetMedicalSpecialties()
        {
            // A new service object is created for each call with the current user's credentials;
            // on failure the previous specialties, or null, are kept.
            var rsp = await new SAL.Common.ServiceAccess.ProviderService(User.Instance.UserName, User.Instance.Password).GetMedicalSpecialties();

            if (rsp.Successful)
            {
                _medicalSpecialties = rsp.MedicalSpecialties;
                // The sentinel goes into the returned list itself, at the top of the dialog.
                _medicalSpecialties.Insert(0, new MedicalSpecialty { SpecialtyName = TEXT_ANY_SPECIALTY });
            }
        }

        private async Task GetProviders()
        {
            var rsp = await new SAL.Common.ServiceAccess.ProviderService(User.Instance.UserName, User.Instance.Password).GetOnDemandProviders(state, serviceLine);

            // Resets the stored filter to the sentinel, so a freshly loaded list starts
            // unfiltered.
            FilterName = TEXT_ANY_SPECIALTY;

            if (rsp.Successful)
            {
                _providersSource = rsp.Providers;
                _providerSourceFiltered = _providersSource;

                // A new adapter is created on every successful load, bound to the filtered list,
                // which is the full list at this point.
                _providerAdapter = new SelectProviderListAdapter(this, _providerSourceFiltered);
                listView.Adapter = _providerAdapter;

                // Detaching before attaching keeps exactly one click handler, even if this method
                // runs more than once on the same list view.
                listView.ItemClick -= OnListItemClick;
                listView.ItemClick += OnListItemClick;

                if (_providerSourceFiltered.Count == 0)
                {
                    listView.Visibility = ViewStates.Gone;
                    _txtMessage.Visibility = ViewStates.Visible;
                }
                else
                {
                    listView.Visibility = ViewStates.Visible;
                    _txtMessage.Visibility = ViewStates.Gone;
                }
            }
        }

        //On list view click
        private void OnListItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            try
            {
                // The position indexes the filtered list, which is the same list the adapter is
                // displaying.
                var item = _providerSourceFiltered[e.Position];

                //Return items to the main view
                Intent resultIntent = new Intent();
                // The provider travels back as a JSON string under the selected-provider extra;
                // SetResult plus Finish delivers it to the activity that started this one for a
                // result.
                resultIntent.PutExtra(ApplicationSession.EXTRA_VISIT_SELECTED_PROVIDER, JsonConvert.SerializeObject(item));

                SetResult(Result.Ok, resultIntent);
                Finish();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "On list item click failed");
            }
        }
    }
}
