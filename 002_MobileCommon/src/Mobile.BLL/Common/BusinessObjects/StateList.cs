namespace Mobile.BLL.Common.BusinessObjects
{
    // US state abbreviations for the address and pharmacy search spinners; the first entry is "none chosen".
    public static class StateList
    {
        public static readonly string[] States =
        {
            "", "AK", "AL", "AR", "AZ", "CA", "CO", "CT", "DC", "DE", "FL", "GA", "HI", "IA", "ID", "IL", "IN", "KS", "KY",
            "LA", "MA", "MD", "ME", "MI", "MN", "MO", "MS", "MT", "NC", "ND", "NE", "NH", "NJ", "NM", "NV", "NY", "OH",
            "OK", "OR", "PA", "RI", "SC", "SD", "TN", "TX", "UT", "VA", "VT", "WA", "WI", "WV", "WY"
        };
    }
}
