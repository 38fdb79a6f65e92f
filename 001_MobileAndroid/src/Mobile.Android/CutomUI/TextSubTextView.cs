using Android.Content;
using Android.Views;
using Android.Util;
using Android.Widget;

namespace Mobile.Android.CutomUI
{
    /// <inheritdoc />
    /// <summary>
    /// Shows a textview + subtext view + and optional image on the right
    /// </summary>
    public class TextSubTextView : LinearLayout
    {
        private View _view;

        public TextSubTextView(Context context) : base(context) { this.Setup();}
        public TextSubTextView(Context context, IAttributeSet attrs) : base(context, attrs) {this.Setup();}
        public TextSubTextView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) {this.Setup(); }

        private void Setup()
        {
            var inflater = (LayoutInflater)Context.GetSystemService(Context.LayoutInflaterService);
            _view = inflater.Inflate(Resource.Layout.listview_item_textsubtext, this, true);
        }

        /// <summary>
        /// Set the data for the control
        /// </summary>
        /// <param name="text" > The text for the first line </param>
        /// <param name="subtext" > The text for the second line </param>
        /// <param name="image" > Defaults to true so shows a right aligned complex image </param>
        public void SetData(string text, string subtext,  bool image = true)
        {
            var text1 = _view.FindViewById<TextView>(Resource.Id.label);
            text1.Text = text;

            var text2 = _view.FindViewById<TextView>(Resource.Id.label2);
            text2.Text =subtext;

            var imgView = _view.FindViewById<ImageView>(Resource.Id.imageView2);
            imgView.Tag = image;

            if (image)
            {
                imgView.Visibility = ViewStates.Visible;
            }
            else
            {
                if (image != true)
                {
                    imgView.Visibility = ViewStates.Gone;
                }
            }

            if (!string.IsNullOrWhiteSpace(subtext))
            {
                text1.Gravity = GravityFlags.Left;
                text2.Visibility = ViewStates.Visible;
            }
            else
            {
                text1.Gravity = GravityFlags.CenterVertical;
                text2.Visibility = ViewStates.Gone;
            }
        }
    }
}
