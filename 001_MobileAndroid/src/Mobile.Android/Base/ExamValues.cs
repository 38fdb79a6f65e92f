namespace Mobile.Android
{
    // Answer values of the social history questions as the server stores them.
    public static class ExamValues
    {
        public const string SocialHistoryPositive = "Y";
        public const string SocialHistoryNegative = "N";
        public const string SocialHistoryUnselected = "";
    }
}
