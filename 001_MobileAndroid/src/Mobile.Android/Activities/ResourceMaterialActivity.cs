/*
 * Only the default title differs from the base web view page; URL handling is inherited unchanged.
 */
using Android.App;
using Android.Content.PM;

namespace Mobile.Android
{
    // A discharge reference document (EXTRA_REFERENCE_DOCUMENT_URL).
    [Activity(Theme = "@style/DORVINIXTheme.NoActionBar", ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
    public class ResourceMaterialActivity : WebViewActivity
    {
        protected override int DefaultTitle => Resource.String.resource_material_title;
    }
}
