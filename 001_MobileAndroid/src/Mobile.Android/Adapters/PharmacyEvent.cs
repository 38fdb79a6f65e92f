using Mobile.Android.Adapters.AdapterObjects;
using Mobile.DOL.Common;

namespace Mobile.Android.Adapters
{
    /// <summary>
    /// Event triggered for a pharmacy item. The parent activity/fragment should subscribe to this event to handle what happens with the event.
    /// </summary>
    /// <param name="pharmacy"></param>
    public delegate void PharmacyEvent(PharmacyAdapterItem pharmacy);
}
