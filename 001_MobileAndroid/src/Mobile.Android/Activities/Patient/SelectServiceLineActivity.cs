/*
 * Shows the service lines available for a visit and returns the one the user picks. OnCreate
 * deserializes the list and the Visit from intent extras. SetList may then append a locally built
 * core service-line entry and bind the list. Tapping an available line returns it as JSON with
 * Result.Ok, plus a flag saying whether it is that core entry. Cancel and back return
 * Result.Canceled with no data.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using Newtonsoft.Json;
using Mobile.Android.Adapters;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.DOL.Common;
using Mobile.Util.Common.Logging;
using System;
using System.Collections.Generic;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace Mobile.Android
{
    [Activity(Theme = "@style/DORVINIXTheme.NoActionBar", Exported = false, ScreenOrientation = global::Android.Content.PM.ScreenOrientation.Portrait)]
    public class SelectServiceLineActivity : BaseActivity
    {
        private List<ServiceLine> _serviceLines;
        private Visit              _visit;

        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                base.OnCreate(bundle);

                // Both extras must hold valid JSON. A missing extra makes JsonConvert throw, and
                // the catch below then opens the error page.
                string serviceLines = Intent.GetStringExtra(ApplicationSession.EXTRA_VISIT_SERVICE_LINE_LIST);
                _serviceLines = JsonConvert.DeserializeObject<List<ServiceLine>>(serviceLines);

                string _visitString = Intent.GetStringExtra(ApplicationSession.EXTRA_SERVICE_LINE_PATIENT_VISIT_ID);
                _visit = JsonConvert.DeserializeObject<Visit>(_visitString);

                SetContentView(Resource.Layout.activity_picker);

                Toolbar tbToolbar = FindViewById<Toolbar>(Resource.Id.tbToolbar);
                SetSupportActionBar(tbToolbar);

                SupportActionBar.SetTitle(Resource.String.select_service_line_title);
                SupportActionBar.SetDisplayShowHomeEnabled(true);
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);

                SetList();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Failed to load select service line page.");
                StartActivity(typeof(ErrorPageActivity));
            }
        }

        protected override void OnPause()
        {
            base.OnPause();
        }

        protected override void OnRestart()
        {
            try
            {
                base.OnRestart();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Restart select service line failed");
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
        }

        protected override void OnStart()
        {
            base.OnStart();
        }

        protected override void OnStop()
        {
            base.OnStop();
        }

        protected override void GoBackRequested()
        {
            try
            {
                // Result.Canceled with no intent data tells the caller that nothing was chosen.
                SetResult(Result.Canceled);
                Finish();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Cancel click failed");
            }
        }

        //-------------------------------------------
        // List Events
        //-------------------------------------------

        private void OnListItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            try
            {
                // e.Position indexes _serviceLines directly. This holds because the adapter was
                // built on this same list, including any appended core entry.
                ServiceLine slSelected = _serviceLines[e.Position];
                // Tapping an unavailable line only logs it, and the screen stays open.
                if( slSelected.Available )
                {
                    var data = new Intent();
                    data.PutExtra(ApplicationSession.EXTRA_SELECTED_SERVICE_LINE, JsonConvert.SerializeObject(slSelected));
                    // This flag lets the caller tell the locally added core entry apart from the
                    // lines supplied in the extra.
                    data.PutExtra(ApplicationSession.EXTRA_LAUNCH_CORE_BH_VISIT_FROM_EVISIT_PATIENT_WIZARD, slSelected.IsCoreBhServiceLine);
                    SetResult(Result.Ok, data);
                    Logger.Instance.Info("Current visit service line changed");
                    Finish();
                }
                else
                {
                    Logger.Instance.Info("Selected service line is not available.");
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "List item click failed");
            }
        }

        private void Reschedule()
        {
            try
            {
                var data = new Intent(this, typeof(HomeActivity));
                data.PutExtra(ApplicationSession.EXTRA_RESCHEDULE_PATIENT_VISIT_ID_ENCRYPTED, _visit.PatientVisit.PatientVisitIdEncrypted);
                data.SetFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
                StartActivity(data);
                Logger.Instance.Info("Reschedule Clicked");
            }
            catch(Exception ex)
            {
                Logger.Instance.Error(ex, "Reschedule eVisit from visit wizard failed");
            }
        }

        //-------------------------------------------
        // Methods
        //-------------------------------------------

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.menu_filter_register, menu);
            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                // The menu item comes from menu_filter_register and takes the same path as back.
                case Resource.Id.miCancel:
                    GoBackRequested();
                    return true;
                default:
                    break;
            }
            return base.OnOptionsItemSelected(item);
        }

        private void SetList()
        {
            try
            {
                // The entry is added only when the user has core services, has a user patient, and
                // that patient's encrypted id matches the visit's current patient. It goes at the
                // end, so the supplied lines keep their positions.
                if( User.Instance.HasCoreServices && User.Instance.UserPatient != null && User.Instance.UserPatient.PatientIdEncrypted == _visit.CurrentPatient.PatientIdEncrypted )
                {
                    // Built locally with Available set to true, so tapping it always returns a
                    // result.
                    _serviceLines.Add( new ServiceLine() { Available = true, DisplayName = User.Instance.GetDorvoraHealthTitle(), IsCoreBhServiceLine = true } );
                }

                ListView lvItems = FindViewById<ListView>(Resource.Id.lvItems);
                lvItems.Adapter = new ServiceLineListAdapter(this, _serviceLines);
                lvItems.ItemClick += OnListItemClick;
            }
            catch(Exception ex)
            {
                Logger.Instance.Error(ex, "Set list failed");
            }
        }
    }
}
