/*
 * Lets the user choose a primary care physician, either from a directory search or by typing one
 * in, and hands the choice back as JSON in an activity result. OnCreate binds the search fields,
 * the manual-entry fields and a results list, and prefills the manual fields from a physician
 * passed in by the caller. OnSearchClicked validates the input, calls the provider service under a
 * progress dialog and refills the adapter. A tapped result and OnUseManualClicked both end in
 * ReturnPcp, which sets the result and closes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using Mobile.Android.Adapters;
using Mobile.Android.UIUtilities;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.BLL.Common.Validation;
using Mobile.DOL.Common;
using Mobile.SAL.Common.DataTransferObjects.Response;
using Mobile.SAL.Common.ServiceAccess;
using Mobile.Util.Common.Logging;
using Mobile.Util.Common.Validation;
using Newtonsoft.Json;

namespace Mobile.Android
{
    // Find a primary care physician in the directory, or enter one by hand; returns it in EXTRA_SELECTED_PCP.
    [Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
    public class PcpChangeActivity : BaseActivity
    {
        private EditText _txtSearchName, _txtSearchZip;
        private EditText _txtFirstName, _txtLastName, _txtPracticeName, _txtPhone, _txtAddress, _txtCity, _txtState, _txtZip;
        private TextView _txtNoResults;
        /// <summary>
        /// Starts empty and is refilled in place after each search; its item click returns the
        /// tapped physician unchanged.
        /// </summary>
        private PcpRecyclerViewAdapter _adapter;

        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                base.OnCreate(bundle);
                SetContentViewWithToolbar(Resource.Layout.activity_pcp_change, Resource.Id.pcToolbar, Resource.String.pcp_change_title);

                _txtSearchName = FindViewById<EditText>(Resource.Id.txtPcpSearchName);
                _txtSearchZip = FindViewById<EditText>(Resource.Id.txtPcpSearchZip);
                _txtNoResults = FindViewById<TextView>(Resource.Id.txtPcpNoResults);
                _txtNoResults.Visibility = ViewStates.Gone;
                _txtFirstName = FindViewById<EditText>(Resource.Id.txtPcpFirstName);
                _txtLastName = FindViewById<EditText>(Resource.Id.txtPcpLastName);
                _txtPracticeName = FindViewById<EditText>(Resource.Id.txtPcpPracticeName);
                _txtPhone = FindViewById<EditText>(Resource.Id.txtPcpPhone);
                _txtAddress = FindViewById<EditText>(Resource.Id.txtPcpAddress);
                _txtCity = FindViewById<EditText>(Resource.Id.txtPcpCity);
                _txtState = FindViewById<EditText>(Resource.Id.txtPcpState);
                _txtZip = FindViewById<EditText>(Resource.Id.txtPcpZip);

                _adapter = new PcpRecyclerViewAdapter(this, new List<PrimaryCarePhysician>());
                _adapter.ItemClick += (sender, pcp) => ReturnPcp(pcp);
                RecyclerView results = FindViewById<RecyclerView>(Resource.Id.rvPcpResults);
                results.SetLayoutManager(new LinearLayoutManager(this));
                results.SetAdapter(_adapter);

                FindViewById<Button>(Resource.Id.btnPcpSearch).Click += async (sender, e) => await OnSearchClicked();
                FindViewById<Button>(Resource.Id.btnPcpUseManual).Click += (sender, e) => OnUseManualClicked();

                string current = Intent.GetStringExtra(ApplicationSession.EXTRA_SELECTED_PCP);
                PrimaryCarePhysician pcp = string.IsNullOrEmpty(current) ? null : JsonConvert.DeserializeObject<PrimaryCarePhysician>(current);
                // A physician flagged IsUploadedFromFile is not copied, so the manual fields start
                // empty for it; any other passed-in physician prefills them for editing.
                if (pcp != null && !pcp.IsUploadedFromFile)
                {
                    _txtFirstName.Text = pcp.FirstName;
                    _txtLastName.Text = pcp.LastName;
                    _txtPracticeName.Text = pcp.PracticeName;
                    _txtPhone.Text = pcp.PhoneNumber;
                    _txtAddress.Text = pcp.Address1;
                    _txtCity.Text = pcp.City;
                    _txtState.Text = pcp.State;
                    _txtZip.Text = pcp.ZipCode;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Failed to load pcp change page.");
                StartActivity(typeof(ErrorPageActivity));
            }
        }

        private async Task OnSearchClicked()
        {
            try
            {
                UIHelper.HideSoftKeyboard(this);
                // A name, a zip code, or both.
                ValidationContainer vc = string.IsNullOrWhiteSpace(_txtSearchZip.Text) ? CommonFieldValidator.StringRequired(_txtSearchName.Text, "pcp_change_name_required") : new ValidationContainer();
                // Errors are always shown on the name field, because the zip code never fails
                // validation here.
                if (!UIHelper.DisplayValidationErrorForEditText(this, _txtSearchName, vc))
                {
                    return;
                }

                PcpSearchResponse response;
                // The progress view is disposed when the using block ends, so it closes before any
                // error alert appears.
                using (new ProgressView(this, GetString(Resource.String.pcp_change_searching), GetString(Resource.String.progress_please_wait)))
                {
                    // Both terms are trimmed, so an all-blank zip reaches the service as an empty
                    // string; the call uses the stored user name and password.
                    response = await new ProviderService(User.Instance.UserName, User.Instance.Password).SearchPrimaryCarePhysicians(_txtSearchName.Text.Trim(), _txtSearchZip.Text.Trim());
                }
                // On failure the earlier results stay in the list, because the adapter is not
                // touched.
                if (!response.Successful)
                {
                    MessageAlert.ShowAlertOKForErrorCode(this, Resource.String.pcp_change_title, response.Messages);
                    return;
                }
                // A successful reply with no list counts as zero results, which shows the
                // no-results text.
                List<PrimaryCarePhysician> found = response.Physicians ?? new List<PrimaryCarePhysician>();
                _adapter.SetItems(found);
                _adapter.NotifyDataSetChanged();
                _txtNoResults.Visibility = found.Count == 0 ? ViewStates.Visible : ViewStates.Gone;
            }
            catch (Exception ex)
            {
                // Errors are only logged; the user sees no alert and the list keeps its previous
                // rows.
                Logger.Instance.Error(ex, "PCP search failed");
            }
        }

        private void OnUseManualClicked()
        {
            UIHelper.HideSoftKeyboard(this);
            // Only the last name is required; every other field may be left blank and is returned
            // as an empty string after trimming.
            if (!UIHelper.DisplayValidationErrorForEditText(this, _txtLastName, CommonFieldValidator.StringRequired(_txtLastName.Text, "pcp_change_last_name_required")))
            {
                return;
            }
            ReturnPcp(new PrimaryCarePhysician
            {
                FirstName = _txtFirstName.Text.Trim(),
                LastName = _txtLastName.Text.Trim(),
                PracticeName = _txtPracticeName.Text.Trim(),
                PhoneNumber = _txtPhone.Text.Trim(),
                Address1 = _txtAddress.Text.Trim(),
                City = _txtCity.Text.Trim(),
                State = _txtState.Text.Trim(),
                ZipCode = _txtZip.Text.Trim()
            });
        }

        private void ReturnPcp(PrimaryCarePhysician pcp)
        {
            Intent data = new Intent();
            // Uses the same extra key the caller uses to pass the current physician in, so this
            // activity can be reopened with its own result.
            data.PutExtra(ApplicationSession.EXTRA_SELECTED_PCP, JsonConvert.SerializeObject(pcp));
            SetResult(Result.Ok, data);
            Finish();
        }
    }
}
