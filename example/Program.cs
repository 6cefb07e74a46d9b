using MagHubClient;
using MagHubShared;
using MagHubShared.Messaging.Messages.HubMessages;
using MagHubShared.SessionSyncState;
using System;
using System.Threading.Tasks;

namespace Example
{
    /// <summary>
    /// The machine's details, as a magneto's caller would give them.
    /// </summary>
    internal class ClientInfo : IClientInfo
    {
        public ClientPlatform Platform => ClientPlatform.Linux;
        public bool ServiceRunning => true;
        public string Version => "1.0";
        public string MachineID => Environment.MachineName;
        public string MachineName => Environment.MachineName;
    }

    /// <summary>
    /// Sets a MagnetoClient going against the hub of the config URL given as the argument, e.g.
    /// http://127.0.0.1:5080/?uniqueID=M1&amp;key=K1
    /// </summary>
    internal static class Program
    {
        private static async Task Main(string[] args)
        {
            // The lambda below captures this variable rather than its value, so reassigning it
            // later changes what the callback returns from then on.
            MagnetoSessionSyncState[] sessions = new MagnetoSessionSyncState[0];
            var client = new MagnetoClient(new MagHubConfigUrl(args[0]), Environment.MachineName, "1.0", 0,
                magnetoUniqueId => sessions, () => new ClientInfo());

            Console.WriteLine($"Credentials valid: {await client.IsValidMagnetoCredentials()}");
            var sentinel = await client.CreateSentinel("example sentinel");
            foreach (var info in await client.GetClusterSentinels())
            {
                Console.WriteLine($"Sentinel {info.ID} {info.UniqueID}: {info.Name}");
            }
            // These are the states the callback answers with from here on, and both name the
            // sentinel just created.
            sessions = new[]
            {
                new MagnetoSessionSyncState { SentinelID = sentinel.ID, SessionID = "session-1" },
                new MagnetoSessionSyncState { SentinelID = sentinel.ID, SessionID = "session-2" }
            };

            // Continuations run asynchronously, so the code after the await below never runs
            // inline on the thread that raises the client's event.
            var connected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            client.ConnectionChanged += state => Console.WriteLine($"Connection: {state}");
            client.ConnectionRejected += reason =>
            {
                Console.WriteLine($"Connection rejected: {reason}");
                // TrySetResult, not SetResult: either event may fire, and more than once, and only
                // the first outcome counts.
                connected.TrySetResult(false);
            };
            client.ContextException += (ex, silent) => Console.WriteLine($"Error (silent: {silent}): {ex.Message}");
            client.ConnectionEstablished += () => connected.TrySetResult(true);
            client.StartConnectionMaintainer();

            // This is false only when a rejection comes first. If neither event fires, this await
            // never ends.
            if (await connected.Task)
            {
                var (allSessions, sentinelSessions, info) = await client.GetSentinelInfo(sentinel.ID);
                Console.WriteLine($"Sentinel {info.Name}: {sentinelSessions} of the magneto's {allSessions} sessions");
                var counts = await client.GetEntitledAndRunningSessionCountForMagnetosAccount();
                Console.WriteLine($"Sessions: {counts.RunningCount} running, {counts.EntitledCount} entitled");
            }
            client.Close();
        }
    }
}
