using MagHubShared.Messaging.Messages.MagnetoMessages;
using MagHubShared.SessionSyncState;
using Utils;

namespace MagHubClient
{
    /// <summary>
    /// Callback returning the session sync requests for the given magneto id.
    /// </summary>
    public delegate CerebroSessionSyncRequest[] GetCerebroSessionSyncRequests(string magnetoUniqueId);

    /// <summary>
    /// Callback returning the registered session sync states for the given magneto id.
    /// </summary>
    public delegate MagnetoSessionSyncState[] GetRegisteredSessionSyncStatesDelegate(string magnetoUniqueId);
}
