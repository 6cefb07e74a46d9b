using System;

namespace MagHubShared.Messaging.Messages.HubMessages
{
    /// <summary>
    /// Newtonsoft writes enums as numbers by default, so reordering these members changes the value
    /// the other side reads.
    /// </summary>
    public enum ClientPlatform : byte
    {
        Windows,
        Mac,
        Linux
    }

    public class ClientDetailsMessage
    {
        public DateTime Timestamp { get; set; }
        public string UniqueID { get; set; }
        public ClientPlatform Platform { get; set; }
        public bool ServiceRunning { get; set; }
        public string Version { get; set; }
        public string MachineID { get; set; }
        public string MachineName { get; set; }
    }
}
