using Mobile.BLL.Common;
using Mobile.BLL.Common.BusinessObjects;
using Mobile.BLL.Common.BusinessObjects.Encounters;
using Mobile.BLL.Common.BusinessObjects.Patients;
using Mobile.BLL.Hubs;
using Mobile.BLL.Hubs.Requests;
using Mobile.BLL.Service;
using Mobile.DAL.Cache;
using Mobile.DOL;
using Mobile.VAL.Common;
using Mobile.Android.Manager;
using Mobile.DOL.Common;
using Android.Content;
using Android.Views;
using Android.Widget;
using Java.Util;
using Android.Graphics;

namespace Mobile.Android.CutomUI
{
    /// <summary>
    /// Event triggered when a Visit Item is clicked. The parent activity/fragment should subscribe to this event to handle what happens with the event.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="id"></param>
    public delegate void VisitItemListEvent(VisitItemList sender, long id);
}
