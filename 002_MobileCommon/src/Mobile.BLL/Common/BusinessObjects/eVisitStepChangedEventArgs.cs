/*
 * Event arguments carrying the eVisitStep given to the constructor, read-only afterwards.
 */
namespace Mobile.BLL.Common.BusinessObjects
{
	public class eVisitStepChangedEventArgs : System.EventArgs
	{
		private readonly eVisitStep _step;

		public eVisitStepChangedEventArgs(eVisitStep step)
		{
			_step = step;
		}

		public eVisitStep Step
		{
			get { return _step; }
		}
	}
}
