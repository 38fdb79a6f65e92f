/*
 * Contract for an activity that shows fragments by number, marks a fragment complete and raises
 * step-number change events.
 */
using Android.Content;
using Android.OS;


namespace Mobile.Android
{
    public interface IFragmentFriendlyActivity
    {
        void ShowFragment(int fragmentNumber);
        void SetFragmentComplete(EVisitBaseFragment fragment);

        event Manager.StepChanged OnStepNumberChanged;
    }
}
