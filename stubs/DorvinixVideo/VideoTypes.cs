// Stand-in for the DORVINIX.Mobile.Core video core's states, event arguments and session data.
using System;

namespace DORVINIX.Mobile.Core
{
    public enum VideoState { Uninitialized, Initialized, Connecting, Connected, Paused }

    public enum VideoNetworkErrorType { Good, Warning, Error }

    public enum ParticipantConnectionStatus { NotConnected, Connected }

    public enum ParticipantNameAlignment { Left, Right }

    public enum ParticipantStatus { None, Invited, Waiting, Paused, CovidQuiz }

    public enum MediaIssueType { NetworkQuality, NetworkDisabled }

    public static class BaseVideoService
    {
        public const string SESSION_STREAM_CREATED = "SessionStreamCreated";
        public const string SESSION_STREAM_DESTROYED = "SessionStreamDestroyed";
    }

    // A remote party of the session as the core knows it.
    public class RemotePartyVideoData
    {
        public string userId;
        public bool isSIP;

        public RemotePartyVideoData(string userId, bool isSIP)
        {
            this.userId = userId;
            this.isSIP = isSIP;
        }
    }

    public class UserEventArgs : EventArgs
    {
        public string UserId { get; }
        public UserEventArgs(string userId) { UserId = userId; }
    }

    public class SessionDisconnectedEventArgs : EventArgs
    {
        public bool WillReconnect { get; }
        public SessionDisconnectedEventArgs(bool willReconnect) { WillReconnect = willReconnect; }
    }

    public class RemoteUserEventArgs : EventArgs
    {
        public RemotePartyVideoData RemotePartyVideoData { get; }
        public RemoteUserEventArgs(RemotePartyVideoData data) { RemotePartyVideoData = data; }
    }

    public class RemoteUserConnectedEventArgs : RemoteUserEventArgs
    {
        public bool MultipleConnections { get; }
        public RemoteUserConnectedEventArgs(RemotePartyVideoData data, bool multipleConnections) : base(data) { MultipleConnections = multipleConnections; }
    }

    public class RemotePartyVideoConnectionEventArgs : RemoteUserEventArgs
    {
        public string Reason { get; }
        public RemotePartyVideoConnectionEventArgs(RemotePartyVideoData data, string reason) : base(data) { Reason = reason; }
    }

    public class RemoteVideoSizeChangedEventArgs : RemoteUserEventArgs
    {
        public int Width { get; }
        public int Height { get; }
        public RemoteVideoSizeChangedEventArgs(RemotePartyVideoData data, int width, int height) : base(data) { Width = width; Height = height; }
    }

    public class MediaIssueEventArgs : RemoteUserEventArgs
    {
        public bool IssueStarted { get; }
        public MediaIssueType MediaType { get; }
        public MediaIssueEventArgs(RemotePartyVideoData data, MediaIssueType mediaType, bool issueStarted) : base(data) { MediaType = mediaType; IssueStarted = issueStarted; }
    }

    public class VideoLoggingInfoEventArgs : EventArgs
    {
        public string MessageType { get; }
        public string Message { get; }
        public string MessageData { get; }
        public VideoLoggingInfoEventArgs(string messageType, string message, string messageData) { MessageType = messageType; Message = message; MessageData = messageData; }
    }

    // What the exam room remembers of the call across pause and resume.
    public class VideoActivityState
    {
        public bool IsInitialized { get; set; }
        public bool IsConnected { get; set; }
        public bool IsVideoPublished { get; set; }
        public bool IsAudioPublished { get; set; }
        public string ScopeId { get; set; }

        public VideoActivityState() { ScopeId = Guid.NewGuid().ToString("N"); }

        public VideoActivityState(VideoActivityState other)
        {
            IsInitialized = other.IsInitialized;
            IsConnected = other.IsConnected;
            IsVideoPublished = other.IsVideoPublished;
            IsAudioPublished = other.IsAudioPublished;
            ScopeId = other.ScopeId;
        }

        public void Reset()
        {
            IsInitialized = IsConnected = IsVideoPublished = IsAudioPublished = false;
        }
    }
}
