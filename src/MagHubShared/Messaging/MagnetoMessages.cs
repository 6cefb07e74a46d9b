using MagHubShared.SessionSyncState;

namespace MagHubShared.Messaging.Messages.MagnetoMessages
{
    public class CerebroSessionSyncRequest
    {
    }

    /// <summary>
    /// Every session the magneto has registered, announced before each is synced.
    /// </summary>
    public class RegisteredSessionsMessage
    {
        public MagnetoSessionSyncState[] RegisteredSessionStates { get; set; }
    }

    public class SyncSessionRequestMessage
    {
        public long SentinelID { get; set; }
        public string SessionID { get; set; }
        public MagnetoSessionSyncState SyncState { get; set; }
        public string SyncRequestID { get; set; }
    }

    /// <summary>
    /// The hub's answer to a SyncSessionRequestMessage, with its SessionID and SyncRequestID.
    /// </summary>
    public class SessionSyncCompletedMessage
    {
        public string SessionID { get; set; }
        public string SyncRequestID { get; set; }
        public bool Successful { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class SessionSyncAckMessage
    {
        public MagnetoSessionSyncState[] AckedSyncStates { get; set; }
    }
}
