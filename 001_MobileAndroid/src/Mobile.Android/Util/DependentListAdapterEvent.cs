using Mobile.DOL.Common;

namespace Mobile.Android
{
    /// <summary>
    /// Defines how the dependent list adapter communicates with its container
    /// </summary>
    /// <param name="patient">Object containing dependent selected</param>
    public delegate void DependentListAdapterEvent(Patient patient);
}
