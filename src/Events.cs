using MagHubShared.Messaging.Messages.MagnetoMessages;
using Utils;

namespace MagHubClient
{
    /// <summary>
    /// Callback returning the session sync requests for the given magneto id.
    /// </summary>
    public delegate CerebroSessionSyncRequest[] GetCerebroSessionSyncRequests(string magnetoUniqueId);
}
