/*
 * Event data that carries the visit participant whose item was clicked, set once at construction.
 */
namespace Mobile.Android
{
	using System;
	using Mobile.DOL.Common;

	public class ParticipantClickedEventArgs : EventArgs
	{
		public VisitParticipant Participant { get; private set; }

		public ParticipantClickedEventArgs(VisitParticipant participant) : base()
		{
			this.Participant = participant;
		}
	}
}
