/*
 * Deserializes the state list from the launching intent, shows the names in a pick list and
 * returns the tapped state as JSON, refusing states marked unsupported. It also hosts
 * ShowPickList, which the other picker activities call to build the same toolbar-and-list screen
 * with their own rows and click handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Widget;
using Mobile.Android.UIUtilities;
using Mobile.DOL.Common;
using Mobile.Util.Common.Logging;
using Newtonsoft.Json;

namespace Mobile.Android
{
    // Picks the state the patient is in for the visit; returns it in EXTRA_SELECTED_STATE.
    [Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
    public class SelectStateActivity : BaseActivity
    {
        private List<State> _states;

        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                base.OnCreate(bundle);
                // A JSON null yields an empty list; input that cannot be parsed goes to the catch
                // and the error page.
                _states = JsonConvert.DeserializeObject<List<State>>(Intent.GetStringExtra(ApplicationSession.EXTRA_VISIT_STATE_LIST)) ?? new List<State>();

                ShowPickList(this, Resource.String.select_state_title, _states.Select(s => s.Name).ToList(), OnListItemClick);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Failed to load select state page.");
                StartActivity(typeof(ErrorPageActivity));
            }
        }

        // Shows activity_picker with the given rows; shared by the app's simple pick lists.
        internal static ListView ShowPickList(BaseActivity activity, int titleId, IList<string> rows, EventHandler<AdapterView.ItemClickEventArgs> onClick)
        {
            // This replaces the activity's whole content view, so each caller uses it once in
            // OnCreate after base.OnCreate.
            activity.SetContentViewWithToolbar(Resource.Layout.activity_picker, Resource.Id.tbToolbar, titleId);

            ListView list = activity.FindViewById<ListView>(Resource.Id.lvItems);
            // Rows appear in the order given, so each caller keeps a parallel list and maps
            // e.Position back to it; the callers here ignore the returned ListView.
            list.Adapter = new ArrayAdapter<string>(activity, global::Android.Resource.Layout.SimpleListItem1, rows);
            list.ItemClick += onClick;
            return list;
        }

        private void OnListItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            State state = _states[e.Position];
            // An unsupported state shows an alert naming it and leaves the picker open so the user
            // can pick another; no result is set.
            if (!state.IsSupportedState)
            {
                MessageAlert.ShowAlertOk(this, GetString(Resource.String.select_state_unsupported_title), string.Format(GetString(Resource.String.select_state_unsupported), state.Name));
                return;
            }

            Intent data = new Intent();
            // The whole State is returned, not just its name, so the caller also gets
            // IsSupportedState and its other fields.
            data.PutExtra(ApplicationSession.EXTRA_SELECTED_STATE, JsonConvert.SerializeObject(state));
            SetResult(Result.Ok, data);
            Finish();
        }
    }
}
