using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using Mobile.Android.Manager;
using Mobile.DOL;
using Android.Media;
using Mobile.BLL.Common;

namespace Mobile.Android.CutomUI
{
    /// <summary>
    /// Event triggered when buttons images are done animating and since buttons are refrences to the items they are pointing to then those items are also updated
    /// The parent activity/fragment should subscribe to this event to handle what happens with the event.
    /// </summary>
    /// <param name="sender"></param>
    public delegate void ToggleButtonImagesEvent(ToggleButtonImages sender);
}
