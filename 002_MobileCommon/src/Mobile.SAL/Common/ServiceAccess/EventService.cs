/*
 * Two logging clients for video visits. EventService is built with user credentials and calls
 * "Event"; UnsecureEventService is built without any and calls "UnsecureEvent", adding a
 * participantToken to every payload. In both, the init, start, stop and trace methods all call the
 * same "LogVideoSession" operation and differ only in the Event string and the fields they
 * include. LogGenericEvent exists only on the credentialed client.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Mobile.DOL.Common;

namespace Mobile.SAL.Common.ServiceAccess
{
    // Event logging for a signed-in user.
    public class EventService : ServiceBase
    {
        /// <summary>
        /// The credentials go to the base class, which every call on this instance then goes
        /// through.
        /// </summary>
        public EventService(string userName, string password) : base("Event", userName, password) { }

        public Task<ServiceResponse> LogVideoEvents(List<VideoEventMessage> messages)
            => Call<ServiceResponse>("LogVideoEvents", new { Messages = messages });

        /// <summary>
        /// Init has no SessionId or StreamCount, unlike start and stop.
        /// </summary>
        public Task<ServiceResponse> LogVideoSessionInit(string patientVisitIdEncrypted, string message, string loggingToken)
            => Call<ServiceResponse>("LogVideoSession", new { Event = "init", VisitIdEncrypted = patientVisitIdEncrypted, Message = message, LoggingToken = loggingToken });

        /// <summary>
        /// Start and stop send the same fields; only the Event string differs, so callers must pick
        /// the right method.
        /// </summary>
        public Task<ServiceResponse> LogVideoSessionStart(string patientVisitIdEncrypted, string sessionId, int streamCount, string message, string loggingToken)
            => Call<ServiceResponse>("LogVideoSession", new { Event = "start", VisitIdEncrypted = patientVisitIdEncrypted, SessionId = sessionId,
                StreamCount = streamCount, Message = message, LoggingToken = loggingToken });

        public Task<ServiceResponse> LogVideoSessionStop(string patientVisitIdEncrypted, string sessionId, int streamCount, string message, string loggingToken)
            => Call<ServiceResponse>("LogVideoSession", new { Event = "stop", VisitIdEncrypted = patientVisitIdEncrypted, SessionId = sessionId,
                StreamCount = streamCount, Message = message, LoggingToken = loggingToken });

        public Task<ServiceResponse> LogVideoSessionTraceMessage(string patientVisitIdEncrypted, string message, string loggingToken)
            => Call<ServiceResponse>("LogVideoSession", new { Event = "trace", VisitIdEncrypted = patientVisitIdEncrypted, Message = message, LoggingToken = loggingToken });

        /// <summary>
        /// Severity is passed as free text and Content as arbitrary key/value pairs; neither is
        /// checked here.
        /// </summary>
        public Task<ServiceResponse> LogGenericEvent(string severity, string message, Dictionary<string, string> content)
            => Call<ServiceResponse>("LogGenericEvent", new { Severity = severity, Message = message, Content = content });
    }

    // Event logging for an invited guest, who has a participant token instead of an account.
    public class UnsecureEventService : ServiceBase
    {
        /// <summary>
        /// No credentials are passed to the base constructor; the participant token in each payload
        /// is the only caller-specific value.
        /// </summary>
        public UnsecureEventService() : base("UnsecureEvent") { }

        /// <summary>
        /// Same operation name as EventService.LogVideoEvents, but with the guest's token sent
        /// alongside the messages.
        /// </summary>
        public Task<ServiceResponse> LogVideoEvents(string participantToken, List<VideoEventMessage> messages)
            => Call<ServiceResponse>("LogVideoEvents", new { ParticipantToken = participantToken, Messages = messages });

        /// <summary>
        /// Same payload as the credentialed version, plus ParticipantToken, which each guest method
        /// takes as its last parameter.
        /// </summary>
        public Task<ServiceResponse> LogVideoSessionInit(string patientVisitIdEncrypted, string message, string loggingToken, string participantToken)
            => Call<ServiceResponse>("LogVideoSession", new { Event = "init", VisitIdEncrypted = patientVisitIdEncrypted, Message = message,
                LoggingToken = loggingToken, ParticipantToken = participantToken });

        public Task<ServiceResponse> LogVideoSessionStart(string patientVisitIdEncrypted, string sessionId, int streamCount, string message, string loggingToken, string participantToken)
            => Call<ServiceResponse>("LogVideoSession", new { Event = "start", VisitIdEncrypted = patientVisitIdEncrypted, SessionId = sessionId,
                StreamCount = streamCount, Message = message, LoggingToken = loggingToken, ParticipantToken = participantToken });

        public Task<ServiceResponse> LogVideoSessionStop(string patientVisitIdEncrypted, string sessionId, int streamCount, string message, string loggingToken, string participantToken)
            => Call<ServiceResponse>("LogVideoSession", new { Event = "stop", VisitIdEncrypted = patientVisitIdEncrypted, SessionId = sessionId,
                StreamCount = streamCount, Message = message, LoggingToken = loggingToken, ParticipantToken = participantToken });

        public Task<ServiceResponse> LogVideoSessionTraceMessage(string patientVisitIdEncrypted, string message, string loggingToken, string participantToken)
            => Call<ServiceResponse>("LogVideoSession", new { Event = "trace", VisitIdEncrypted = patientVisitIdEncrypted, Message = message,
                LoggingToken = loggingToken, ParticipantToken = participantToken });
    }
}
