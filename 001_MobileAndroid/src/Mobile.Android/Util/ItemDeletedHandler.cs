using Android.Content;
using Android.Views;
using Android.Widget;
using Android.App;
using AndroidX.RecyclerView.Widget;
using Android.Runtime;
using Mobile.BLL.Common;
using Android.Graphics;
using FFImageLoading.Views;

namespace Mobile.Android
{
    /// <summary>
    /// Represents the method that will handle the item removed event.
    /// </summary>
    public delegate void ItemDeletedHandler(ParticipantListAdapter sender, long id);
}
