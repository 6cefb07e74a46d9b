namespace MagHubShared.SessionSyncState
{
    public class MagnetoSessionSyncState
    {
        public long SentinelID { get; set; }
        public string SessionID { get; set; }
    }
}
