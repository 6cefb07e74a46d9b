using MagHubShared.Messaging.Messages.HubMessages;

namespace MagHubShared
{
    /// <summary>
    /// The details of the machine a magneto runs on; the library's caller implements it.
    /// </summary>
    public interface IClientInfo
    {
        ClientPlatform Platform { get; }
        bool ServiceRunning { get; }
        string Version { get; }
        string MachineID { get; }
        string MachineName { get; }
    }
}
