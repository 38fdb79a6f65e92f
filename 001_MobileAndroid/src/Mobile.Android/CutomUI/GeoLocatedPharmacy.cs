/*
 * A serializable pair of a Pharmacy and its GeoLocation, both plain settable properties.
 */
using System;
using Mobile.DOL.Common;
using Newtonsoft.Json;

namespace Mobile.Android.CutomUI
{
    [Serializable]
    public class GeoLocatedPharmacy
    {
        public Pharmacy Pharmacy
        {
            get;
            set;
        }

        public GeoLocation GeoLocation
        {
            get;
            set;
        }
    }
}
