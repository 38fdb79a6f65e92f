/*
 * Turns Android color resource ids into colors with ContextCompat.GetColor and applies them to
 * image tint, view background or button text, so callers pass a context and resource id instead of
 * a color value.
 */
namespace Mobile.Android
{
	using global::Android.Content;
	using global::Android.Views;
	using global::Android.Widget;
	using AndroidX.Core.Content;

	public static class ColorExtensions
	{
		public static void SetColorFilter(this ImageView view, Context context, int resId)
		{
			// The resolved packed ARGB int is wrapped in a Color before being applied.
			view.SetColorFilter(new global::Android.Graphics.Color(ContextCompat.GetColor(context, resId)));
		}

		public static void SetBackgroundColor(this View view, Context context, int resId)
		{
			view.SetBackgroundColor(new global::Android.Graphics.Color(ContextCompat.GetColor(context, resId)));
		}

		public static void SetTextColor(this Button view, Context context, int resId)
		{
			view.SetTextColor(new global::Android.Graphics.Color(ContextCompat.GetColor(context, resId)));
		}
	}
}
