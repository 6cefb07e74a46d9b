using MagHub;
using MagHubShared;
using MagHubShared.Messaging.Messages.HubMessages;
using MagHubShared.SessionSyncState;
using Microsoft.AspNetCore.Builder;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace MagHubClient.Tests
{
    public class ClientInfo : IClientInfo
    {
        public ClientPlatform Platform { get; set; } = ClientPlatform.Linux;
        public bool ServiceRunning { get; set; } = true;
        public string Version { get; set; } = "1.0";
        public string MachineID { get; set; } = "machine-1";
        public string MachineName { get; set; } = "test-box";
    }

    /// <summary>
    /// Each test gets the hub stand-in of its own on 127.0.0.1, with the magnetos of magnetos.json.
    /// </summary>
    public abstract class HubTest : IAsyncLifetime
    {
        protected readonly Hub Hub = new Hub(Path.Combine(AppContext.BaseDirectory, "magnetos.json"));
        protected readonly ClientInfo Info = new ClientInfo();
        /// <summary>
        /// What the test's registered-states callback answers.
        /// </summary>
        protected MagnetoSessionSyncState[] States = new MagnetoSessionSyncState[0];
        /// <summary>
        /// Every ContextException of the test's clients, with its silent flag.
        /// </summary>
        protected readonly ConcurrentQueue<(Exception, bool)> Errors = new ConcurrentQueue<(Exception, bool)>();
        private readonly List<MagnetoClient> _clients = new List<MagnetoClient>();
        private readonly int _port;
        private WebApplication _app;

        protected HubTest()
        {
            // Port 0 makes the OS choose a free port. The listener is stopped so the hub can bind
            // to that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so each test starts a hub of its own.
        /// </summary>
        public Task InitializeAsync() => StartHub();

        public Task DisposeAsync()
        {
            // Clients are closed before the hub stops.
            _clients.ForEach(c => c.Close());
            return StopHub();
        }

        /// <summary>
        /// Build makes a new app on the same port each time. Hub keeps its magnetos, so a test can
        /// stop and restart the hub without losing its state.
        /// </summary>
        protected Task StartHub()
        {
            _app = Hub.Build(new[] { "--urls", $"http://127.0.0.1:{_port}" });
            return _app.StartAsync();
        }

        protected async Task StopHub()
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }

        protected MagnetoClient NewClient(string uniqueID = "M1", string key = "K1", bool withClientDetails = true)
        {
            var client = new MagnetoClient(new MagHubConfigUrl($"http://127.0.0.1:{_port}/?uniqueID={uniqueID}&key={key}"),
                "machine-1", "1.0", 0, id => States, withClientDetails ? () => Info : null);
            client.ContextException += (ex, silent) => Errors.Enqueue((ex, silent));
            _clients.Add(client);
            return client;
        }

        /// <summary>
        /// Starts the client's connection maintainer and waits for ConnectionEstablished.
        /// </summary>
        protected static async Task<MagnetoClient> Connect(MagnetoClient client)
        {
            var established = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The handler is subscribed before the maintainer starts, so an early
            // ConnectionEstablished is not missed.
            client.ConnectionEstablished += () => established.TrySetResult(true);
            client.StartConnectionMaintainer();
            // WaitAsync throws a TimeoutException if no connection comes within 20 seconds.
            await established.Task.WaitAsync(TimeSpan.FromSeconds(20));
            return client;
        }

        protected static async Task Eventually(Func<bool> condition, int seconds = 10)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            // The condition is checked first, so one that is already true returns at once.
            // Otherwise it is polled every 50 ms until the deadline fails the assertion.
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "condition not met in time");
                await Task.Delay(50);
            }
        }
    }
}
