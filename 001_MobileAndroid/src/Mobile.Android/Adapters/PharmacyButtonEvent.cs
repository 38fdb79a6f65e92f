using Mobile.Android.Adapters.AdapterObjects;

namespace Mobile.Android.Adapters
{
    /// <summary>
    /// Event triggered when a pharmacy item is selected/deselected and returns the index of the item within the list
    /// </summary>
    /// <param name="listItem"></param>
    /// <param name="index"></param>
    public delegate void PharmacyButtonEvent(PharmacyAdapterItem listItem, int index);
}
