/*
 * Shows the instructions and reference documents of a discharge that the calling screen passes in
 * as JSON. OnCreate deserializes that discharge once, then fills the instructions text and either
 * a document list or a no-documents message. Tapping a list item opens ResourceMaterialActivity
 * with that document's URL, and the other lifecycle overrides only call the base class.
 */
using System;
using AndroidX.AppCompat.Widget;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Content;
using Android.Content.PM;
using Newtonsoft.Json;
using Mobile.Util.Common.Logging;
using Mobile.DOL.Common;

namespace Mobile.Android
{
    /// <summary>
    /// Not exported, so only intents from inside this app, such as the one DischargeActivity
    /// builds, can start it.
    /// </summary>
    [Activity(Theme = "@style/SHSTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
    public class DischargeInfoActivity : BaseActivity
    {
        PatientDischarge _discharge;

        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                base.OnCreate(bundle);

                // A JSON null gives a null discharge, which both setup methods below treat as
                // nothing to show; malformed JSON throws and sends the user to the error page.
                _discharge = JsonConvert.DeserializeObject<PatientDischarge>(Intent.GetStringExtra(Mobile.Android.ApplicationSession.EXTRA_PATIENT_DISCHARGE));

                SetContentView(Resource.Layout.la_discharge_info);

                var toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.atoolbar);
                SetSupportActionBar(toolbar);
                SupportActionBar.SetDisplayShowHomeEnabled(true);
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);
                SupportActionBar.SetTitle(Resource.String.my_instructions);

                SetPatientAndDischargeInstructions();
                SetReferenceDocuments();

            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Failed to load discharge info activity.");
                StartActivity(typeof(ErrorPageActivity));
            }
        }

        protected override void OnPause()
        {
            base.OnPause();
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

        protected override void OnRestart()
        {
            base.OnRestart();
        }

        private void SetPatientAndDischargeInstructions()
        {
            if(_discharge != null)
            {
                TextView tvInstructions = FindViewById<TextView>(Resource.Id.txvwPatientAndDischargeInstructions);
                // The text comes from GetInstructions on the discharge rather than from a single
                // field.
                tvInstructions.Text = _discharge.GetInstructions();
            }
        }

        private void SetReferenceDocuments()
        {
            if(_discharge == null)
            {
                return;
            }

            ListView lv = FindViewById<ListView>(Resource.Id.lvReferenceDocuments);
            TextView tvNoDocs = FindViewById<TextView>(Resource.Id.txvwNoReferenceDocs);

            // Check if there are any Reference Documents in the List, if not fill in the message view
            if (_discharge.ReferenceMaterials == null || _discharge.ReferenceMaterials.Count < 1)
            {
                tvNoDocs.Visibility = ViewStates.Visible;
                lv.Visibility = ViewStates.Gone;
            }
            else
            {
                tvNoDocs.Visibility = ViewStates.Gone;
                lv.Visibility = ViewStates.Visible;

                ReferenceDocumentListAdapter documentListAdapter = new ReferenceDocumentListAdapter(this, _discharge.ReferenceMaterials);
                lv.Adapter = documentListAdapter;
                // The click handler is attached only once, because this method runs only from
                // OnCreate.
                lv.ItemClick += OnReferenceDocumentSelected;
            }
        }

        //Event Handlers
        private void OnReferenceDocumentSelected(object sender, AdapterView.ItemClickEventArgs e)
        {
            try
            {
                // e.Position indexes the same list the adapter was built from, and a null entry is
                // skipped.
                ReferenceDocument rd = _discharge.ReferenceMaterials[e.Position];
                if( rd != null)
                {
                    Intent intent = new Intent(ApplicationContext, typeof(ResourceMaterialActivity));
                    intent.PutExtra(Mobile.Android.ApplicationSession.EXTRA_REFERENCE_DOCUMENT_URL, rd.URL);

                    StartActivity(intent);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Failed to open resource material");
            }
        }
    }
}
