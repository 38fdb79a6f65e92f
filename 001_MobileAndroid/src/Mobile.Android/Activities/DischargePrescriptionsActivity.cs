/*
 * Turns JSON strings from the intent into plain text. ShowDischargeList fills a list with one row
 * per item and a text block with the tracking records, building both through JsonRows. The two
 * helpers are internal static so other discharge screens can reuse the same layout and formatting.
 * JsonRows accepts an array, a single value or null, and keeps only the scalar, non-empty
 * properties of each object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using Mobile.Util.Common.Logging;
using Newtonsoft.Json.Linq;

namespace Mobile.Android
{
    // A discharged visit's prescriptions and their tracking records.
    [Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
    public class DischargePrescriptionsActivity : BaseActivity
    {
        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                base.OnCreate(bundle);
                ShowDischargeList(this, Resource.String.discharge_prescriptions_title,
                    Intent.GetStringExtra(ApplicationSession.EXTRA_PATIENT_DISCHARGE_PRESCRIPTIONS),
                    Intent.GetStringExtra(ApplicationSession.EXTRA_PRESCRIPTIONS_TRACKING_RECORDS));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Failed to load discharge prescriptions page.");
                StartActivity(typeof(ErrorPageActivity));
            }
        }

        // Fills activity_discharge_list: the items (one row each) and, below, the tracking records.
        internal static void ShowDischargeList(BaseActivity activity, int titleId, string itemsJson, string trackingJson)
        {
            // The layout is set first, because the FindViewById calls below look up views inside
            // it.
            activity.SetContentViewWithToolbar(Resource.Layout.activity_discharge_list, Resource.Id.dlToolbar, titleId);

            List<string> rows = JsonRows(itemsJson);
            ListView list = activity.FindViewById<ListView>(Resource.Id.lvDischargeItems);
            list.Adapter = new ArrayAdapter<string>(activity, global::Android.Resource.Layout.SimpleListItem1, rows);
            // The "no items" text is visible only when there are zero rows.
            activity.FindViewById<TextView>(Resource.Id.txtDischargeNoItems).Visibility = rows.Count == 0 ? ViewStates.Visible : ViewStates.Gone;
            activity.FindViewById<TextView>(Resource.Id.txtDischargeTracking).Text = string.Join("\n\n", JsonRows(trackingJson));
        }

        // One readable row per JSON object: its filled-in values, one "Name: value" a line.
        internal static List<string> JsonRows(string json)
        {
            var rows = new List<string>();
            // Null, empty or blank input returns no rows without parsing.
            if (string.IsNullOrWhiteSpace(json))
            {
                return rows;
            }
            JToken token = JToken.Parse(json);
            // An array yields its elements, a JSON null yields nothing, and any other token is
            // treated as a one-item list.
            IEnumerable<JToken> items = token is JArray array ? array : token.Type == JTokenType.Null ? Enumerable.Empty<JToken>() : new[] { token };
            foreach (JToken item in items)
            {
                var text = new StringBuilder();
                if (item is JObject obj)
                {
                    // Nested objects and arrays are skipped, and so are null values and values
                    // whose text is empty; for example,
                    // {"Drug":"X","Notes":"","Refills":2,"Dose":null} gives "Drug: X" and
                    // "Refills: 2".
                    foreach (JProperty p in obj.Properties().Where(p => p.Value is JValue v && v.Value != null && v.ToString() != string.Empty))
                    {
                        text.AppendLine(p.Name + ": " + p.Value);
                    }
                }
                else
                {
                    // Items that are not objects, such as a string or number inside an array,
                    // appear as their ToString text.
                    text.Append(item.ToString());
                }
                // TrimEnd drops the final line break; an object with no kept properties still adds
                // an empty row.
                rows.Add(text.ToString().TrimEnd());
            }
            return rows;
        }
    }
}
