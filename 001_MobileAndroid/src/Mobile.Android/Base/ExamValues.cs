namespace Mobile.Android
{
    // Answer values of the social history questions as the server stores them.
    public static class ExamValues
    {
        public const string SocialHistoryPositive = "Yes";
        public const string SocialHistoryNegative = "No";
        public const string SocialHistoryUnselected = "";
    }
}
