/*
 * Lists notification kinds with explicit integer codes; None is zero, so an unassigned value of
 * this type defaults to None.
 */
namespace Mobile.Android
{
    public enum NotificationType
    {
        None = 0,
        DoctoryIsReady = 1,
        ViewDischarge = 2,
        VisitCancelled = 3,
        DiagnosticOrderReady = 4,
        DiagnosticResultReady = 5,
        OnGoingCall = 6,
        InactivityWarning = 7,
        InactivityLogout = 8
    }
}
