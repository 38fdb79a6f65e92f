using Mobile.DOL.Common;

namespace Mobile.Android
{
    /// <summary>
    /// Defines how the AddServiceListAdapter communicates with its container
    /// </summary>
    /// <param name="patient">Object containing dependent selected</param>
    public delegate void AddServiceListAdapterEvent(Patient patient);
}
