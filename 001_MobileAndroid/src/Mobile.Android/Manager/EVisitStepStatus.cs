/*
 * Defines three progress states for a visit step and the handler signature for step-change events.
 */
using Android.Content;
using Android.Runtime;
using Android.Text;
using Android.Text.Style;


namespace Mobile.Android.Manager
{

   public enum EVisitStepStatus
	{
		NotStarted,InProgress, Complete
	}

   public delegate void StepChanged(object sender, StepChangedEventArgs args);
}
