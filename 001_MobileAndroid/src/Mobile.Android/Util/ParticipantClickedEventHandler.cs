using Android.Widget;
using Android.Views;
using Android.Content;
using Android.Graphics;
using Mobile.DAL.Cache;
using DOLDC = Mobile.DOL.Common;
using Mobile.DOL;
using Mobile.BLL.Common.BusinessObjects.Patients;
using Mobile.BLL.Common.BusinessObjects.Encounters;
using FFImageLoading.Views;
using FFImageLoading.Transformations;
using Android.Runtime;
using Mobile.BLL.Common;
using Android.Views.Animations;

namespace Mobile.Android
{
    /// <summary>
    /// Represents the method that will handle the participant clicked event
    /// </summary>
    public delegate void ParticipantClickedEventHandler(object sender, ParticipantClickedEventArgs args);
}
