namespace MagHubShared.Data_Transfer_Objects
{
    public class SentinelInfo
    {
        public long ID { get; set; }
        public string UniqueID { get; set; }
        public string Name { get; set; }
    }

    public class EntitledAndRunningSessionsResult
    {
        public int EntitledCount { get; set; }
        public int RunningCount { get; set; }
    }
}
