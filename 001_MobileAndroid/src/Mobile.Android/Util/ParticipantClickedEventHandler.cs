using Android.Widget;
using Android.Views;
using Android.Content;
using Android.Graphics;
using DOLDC = Mobile.DOL.Common;
using Mobile.DOL;
using FFImageLoading.Views;
using FFImageLoading.Transformations;
using Android.Runtime;
using Mobile.BLL.Common;

namespace Mobile.Android
{
    /// <summary>
    /// Represents the method that will handle the participant clicked event
    /// </summary>
    public delegate void ParticipantClickedEventHandler(object sender, ParticipantClickedEventArgs args);
}
