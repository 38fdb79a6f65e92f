/*
 * Declares event-argument types that carry a remote participant's name, plus per-event flags for
 * connects, disconnects, video and audio starts and stops, and SIP disconnects. Further types
 * carry media issues and failed participant updates, and an Android gesture listener reports taps
 * as handled. Every property has a private setter assigned only in its constructor, so each
 * argument object is read-only once built.
 */
using System;
using System.Collections.Generic;
using Android.Views;
using Mobile.DOL.Common;

namespace Mobile.BLL.Common.BusinessObjects
{
    /// <summary>
    /// Shared base so handlers can read ParticipantName from any participant event subtype without
    /// knowing which one they received.
    /// </summary>
    public class RemoteParticipantEventArgs : EventArgs
    {
        public string ParticipantName { get; private set; }

        public RemoteParticipantEventArgs(string participantName)
		{
            ParticipantName = participantName;
        }
    }

    public class RemoteUserConnectedEventArgs : RemoteParticipantEventArgs
    {
        public RemoteUserConnectedEventArgs(string participantName) : base(participantName) { }
    }

    public class RemoteUserDisconnectedEventArgs : RemoteParticipantEventArgs
    {
        public bool DoctorDisconnected { get; private set; }

        /// <summary>
        /// The base constructor stores the name before the doctor flag is assigned.
        /// </summary>
        public RemoteUserDisconnectedEventArgs(bool doctorDisconnected, string participantName) : base(participantName)
		{
            DoctorDisconnected = doctorDisconnected;
        }
    }

    public class RemoteUserSIPDisconnectedEventArgs : RemoteParticipantEventArgs
    {
        public int ParticipantType { get; private set; }

        /// <summary>
        /// ParticipantType is kept as the raw integer passed in, with no validation or mapping.
        /// </summary>
        public RemoteUserSIPDisconnectedEventArgs(int participantType, string participantName) : base(participantName)
        {
            ParticipantType = participantType;
        }
    }

    public class RemoteVideoStartedEventArgs : RemoteParticipantEventArgs
    {
        public bool DoctorVideoStarted { get; private set; }

        public RemoteVideoStartedEventArgs(bool doctorVideoStarted, string participantName) : base(participantName)
        {
            DoctorVideoStarted = doctorVideoStarted;
        }
    }

    public class RemoteVideoStoppedEventArgs : RemoteParticipantEventArgs
    {
        public RemoteVideoStoppedEventArgs(string participantName) : base(participantName) { }
    }

    public class RemoteAudioStartedEventArgs : RemoteParticipantEventArgs
    {
        public bool DoctorAudioStarted { get; private set; }
        public bool IsSIP { get; private set; }

        public RemoteAudioStartedEventArgs(bool doctorAudioStarted, bool isSIP, string participantName) : base(participantName)
        {
            DoctorAudioStarted = doctorAudioStarted;
            IsSIP = isSIP;
        }
    }

    public class RemoteAudioStoppedEventArgs : RemoteParticipantEventArgs
    {
        public RemoteAudioStoppedEventArgs(string participantName) : base(participantName) { }
    }

    public class MediaIssueEventArgs : EventArgs
    {
        public bool Started { get; private set; }

        public string Message { get; private set; }

        public MediaIssueEventArgs(bool started, string msg)
        {
            Started = started;
            Message = msg;
        }
    }

    public class ParticipantUpdateFailedEventArgs : EventArgs
    {
        public List<ResponseMessage> Messages { get; private set; }
        
        /// <summary>
        /// Holds the caller's list reference rather than a copy, so later changes to that list show
        /// through Messages; a null argument is stored as given.
        /// </summary>
        public ParticipantUpdateFailedEventArgs(List<ResponseMessage> messages)
        {
            Messages = messages;
        }
    }

    /// <summary>
    /// Returning true from OnDown makes the detector keep delivering the rest of the gesture,
    /// including the double tap; the base class returns false there.
    /// </summary>
    internal class GestureListener : GestureDetector.SimpleOnGestureListener
    {
        public override bool OnDown(MotionEvent e)
        {
            return true;
        }

        /// <summary>
        /// Returning true marks the double tap as consumed without doing anything else.
        /// </summary>
        public override bool OnDoubleTap(MotionEvent e)
        {
            return true;
        }
    }
}
