/*
 * Declares the visit-step enum, which has one member, and delegate types in the (sender, event
 * args) shape for step changes, remote audio and video starting or stopping, and failed
 * participant updates.
 */
namespace Mobile.BLL.Common.BusinessObjects
{
    public enum eVisitStep
    {
        VISIT_LOCATION
    }

    public delegate void eVisitStepListener(object sender, eVisitStepChangedEventArgs e);

    public delegate void RemoteAudioStartedEventHandler(object sender, RemoteAudioStartedEventArgs e);
    public delegate void RemoteAudioStoppedEventHandler(object sender, RemoteAudioStoppedEventArgs e);
    public delegate void RemoteVideoStartedEventHandler(object sender, RemoteVideoStartedEventArgs e);
    public delegate void RemoteVideoStoppedEventHandler(object sender, RemoteVideoStoppedEventArgs e);
    public delegate void ParticipantUpdateFailedEventHandler(object sender, ParticipantUpdateFailedEventArgs e);
}
