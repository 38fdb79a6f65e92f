using System;

namespace Mobile.Android.Manager
{
    // The eVisit step that a fragment asks its host to show (1 to 5).
    public class StepChangedEventArgs : EventArgs
    {
        public int StepNumber { get; }

        public StepChangedEventArgs(int stepNumber)
        {
            StepNumber = stepNumber;
        }
    }
}
