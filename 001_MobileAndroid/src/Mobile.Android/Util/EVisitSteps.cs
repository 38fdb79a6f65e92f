/*
 * Numbers the five visit steps in declared order, starting at one rather than zero.
 */
namespace Mobile.Android
{
    public enum EVisitSteps
    {
        Patient = 1,
        Medical = 2,
        Pharmacy = 3,
        Payment = 4,
        Review = 5
    }
}
