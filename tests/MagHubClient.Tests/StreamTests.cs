/*
 * Tests the client's streaming connection to the test hub: the sequence of connection states,
 * session syncing, handling of rejections and retries, reconnecting after the hub stops, the
 * delayed ack, request and reply matching, on-demand syncs, client details and closing.
 * Hub.Magnetos, keyed by magneto ID, records what the hub received from each client; Got reads it
 * by message type. Several tests rest on timing through Task.Delay and Eventually, so their waits
 * are tied to the client's retry and ack delays. Changing those delays in the client means
 * adjusting the waits here.
 */
using MagHubShared.ClientConnection;
using MagHubShared.Messaging.Messages.HubMessages;
using MagHubShared.Messaging.Messages.MagnetoMessages;
using MagHubShared.SessionSyncState;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.WebSockets;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace MagHubClient.Tests
{
    public class StreamTests : HubTest
    {
        /// <summary>
        /// Connects M1 with two sessions on a sentinel of its own.
        /// </summary>
        private async Task<MagnetoClient> ConnectWithSessions()
        {
            var client = NewClient();
            var sentinel = await client.CreateSentinel("office");
            States = new[]
            {
                new MagnetoSessionSyncState { SentinelID = sentinel.ID, SessionID = "s1" },
                new MagnetoSessionSyncState { SentinelID = sentinel.ID, SessionID = "s2" }
            };
            return await Connect(client);
        }

        /// <summary>
        /// Returns an array copy, so later sends do not change a count already taken.
        /// </summary>
        private T[] Got<T>(string uniqueID = "M1") => Hub.Magnetos[uniqueID].Received.OfType<T>().ToArray();

        [Fact]
        public async Task ConnectsAndSyncsTheRegisteredSessions()
        {
            var states = new ConcurrentQueue<MagHubClientConnectionState>();
            var client = NewClient();
            // The handler is attached before connecting so the first state change is not missed.
            client.ConnectionChanged += states.Enqueue;
            var sentinel = await client.CreateSentinel("office");
            States = new[] { new MagnetoSessionSyncState { SentinelID = sentinel.ID, SessionID = "s1" } };

            await Connect(client);

            Assert.Equal(new[] { MagHubClientConnectionState.AttemptingConnection, MagHubClientConnectionState.SyncingData,
                MagHubClientConnectionState.ConnectionEstablished }, states);
            Assert.True(client.IsConnected);
            // The hub maps each synced session ID to the sentinel ID it was registered with.
            Assert.Equal(sentinel.ID, Hub.Magnetos["M1"].Sessions["s1"]);
            Assert.Equal("s1", Assert.Single(Got<SyncSessionRequestMessage>()).SessionID);
            // Client details may arrive after Connect returns, so this polls instead of asserting
            // at once.
            await Eventually(() => Got<ClientDetailsMessage>().Length == 1);
            // Entries whose second item is true are tolerated; any entry with false fails the
            // test.
            Assert.DoesNotContain(Errors, e => !e.Item2);
        }

        [Fact]
        public async Task FailedSessionSyncIsReportedAndTheClientStillConnects()
        {
            // Sentinel 999 is never created, so syncing "lost" fails; that failure must be
            // reported with a false second item and a message naming both IDs, yet the connection
            // still completes.
            States = new[] { new MagnetoSessionSyncState { SentinelID = 999, SessionID = "lost" } };

            var client = await Connect(NewClient());

            var (error, silent) = Assert.Single(Errors);
            Assert.False(silent);
            Assert.Contains("lost", error.Message);
            Assert.Contains("999", error.Message);
            Assert.True(client.IsConnected);
        }

        [Fact]
        public async Task NotEntitledStopsRetryingAndResourceLimitExceededRetries()
        {
            var refused = NewClient("M3", "K3");
            var refusals = new ConcurrentQueue<StreamConnectionResult>();
            refused.ConnectionRejected += refusals.Enqueue;
            refused.StartConnectionMaintainer();
            await Eventually(() => refusals.Count == 1);
            // The 3.5 second wait leaves room for a retry; the queue still holding a single entry
            // shows that NotEntitled ends the attempts.
            await Task.Delay(3500);
            Assert.Equal(new[] { StreamConnectionResult.NotEntitled }, refusals);
            Assert.Contains("NotEntitled", refused.LastConnectionErrorMessage);

            // A second client with the same M1 credentials is refused with ResourceLimitExceeded
            // while the first is open. Its Connect stays pending and completes only after the
            // first closes, which shows this refusal keeps being retried.
            var first = await Connect(NewClient());
            var second = NewClient();
            var limited = new TaskCompletionSource<StreamConnectionResult>();
            second.ConnectionRejected += r => limited.TrySetResult(r);
            var secondConnected = Connect(second);
            Assert.Equal(StreamConnectionResult.ResourceLimitExceeded, await limited.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.False(secondConnected.IsCompleted);
            first.Close();
            await secondConnected;
            Assert.True(second.IsConnected);
        }

        [Fact]
        public async Task ReconnectsAndSyncsAgainAfterTheStreamDrops()
        {
            var client = await ConnectWithSessions();
            var established = 0;
            // Interlocked is used because the event can be raised off the test thread.
            client.ConnectionEstablished += () => Interlocked.Increment(ref established);

            await StopHub();
            await Eventually(() => !client.IsConnected);
            await StartHub();

            // Counts span both connections: one RegisteredSessionsMessage each, and two sessions
            // times two connections gives 4 sync requests.
            await Eventually(() => established == 1, 20);
            Assert.Equal(2, Got<RegisteredSessionsMessage>().Length);
            Assert.Equal(4, Got<SyncSessionRequestMessage>().Length);

            // An attempt that fails after its stream closed is retried, and the stream of the retry is kept.
            var retried = NewClient("M2", "K2");
            // The factory keeps the socket so the first SyncingData notification can abort it and
            // throw. The retry must then connect and keep its own stream, which the later checks
            // confirm: syncs reaching exactly 2 means one retry, and the connection is still up
            // after 3 seconds.
            ClientWebSocket socket = null;
            retried.WebSocketFactory = () => socket = new ClientWebSocket();
            var syncs = 0;
            retried.ConnectionChanged += state =>
            {
                if (state == MagHubClientConnectionState.SyncingData && Interlocked.Increment(ref syncs) == 1)
                {
                    socket.Abort();
                    throw new Exception("sync failed");
                }
            };
            await Connect(retried);
            await Task.Delay(3000);
            Assert.True(retried.IsConnected);
            Assert.Equal(2, syncs);
        }

        [Fact]
        public async Task AcksTheRegisteredStatesTenSecondsAfterConnecting()
        {
            await ConnectWithSessions();
            // At 9 seconds no ack has been sent; within the next 5 seconds one must arrive that
            // lists s1 and s2 in order.
            await Task.Delay(9000);
            Assert.Empty(Got<SessionSyncAckMessage>());

            await Eventually(() => Got<SessionSyncAckMessage>().Length == 1, 5);
            Assert.Equal(new[] { "s1", "s2" }, Got<SessionSyncAckMessage>()[0].AckedSyncStates.Select(s => s.SessionID));
        }

        [Fact]
        public async Task ExpectedResponseArrivesThroughTheInboxAndACancelEndsTheWait()
        {
            var client = await ConnectWithSessions();
            var inbox = new ConcurrentQueue<object>();
            // Disposing the subscription at the end of the block stops collecting inbox messages.
            using (client.MessageInboxObservable.Subscribe(inbox.Enqueue))
            {
                // SyncRequestID r1 is what the predicate matches on to pick this request's
                // completion reply.
                var request = new SyncSessionRequestMessage { SentinelID = States[0].SentinelID, SessionID = "s1", SyncRequestID = "r1" };
                var reply = await client.SendMessageWithExpectedResponse<SessionSyncCompletedMessage>(CancellationToken.None,
                    request, m => m.SyncRequestID == "r1");

                Assert.True(reply.Successful);
                // The awaited reply is also delivered to inbox subscribers.
                Assert.Contains(reply, inbox);
            }

            // This wait can end only through the token, which cancels after 300 ms and must
            // surface as OperationCanceledException or a subclass.
            var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                client.SendMessageWithExpectedResponse<SessionSyncAckMessage>(cancel.Token, new SessionSyncAckMessage(), m => true));
        }

        [Fact]
        public async Task SyncsOnDemand()
        {
            var client = await ConnectWithSessions();
            var added = new MagnetoSessionSyncState { SentinelID = States[0].SentinelID, SessionID = "s3" };
            States = States.Append(added).ToArray();

            // Awaited, so the hub already holds three sessions when the count is checked.
            await client.SendRegisteredSyncStates();
            Assert.Equal(3, Hub.Magnetos["M1"].Sessions.Count);
            await client.SendRegisteredSyncStatesOnConnect();
            // Not awaited, so the check below polls. The three s3 requests come from the three
            // calls; the three RegisteredSessionsMessages come from connect plus the two bulk
            // calls. The single-state send carries a null SyncRequestID.
            client.SendRegisteredSyncState(added);

            await Eventually(() => Got<SyncSessionRequestMessage>().Count(r => r.SessionID == "s3") == 3);
            Assert.Equal(3, Got<RegisteredSessionsMessage>().Length);
            Assert.Null(Got<SyncSessionRequestMessage>().Last().SyncRequestID);
        }

        [Fact]
        public async Task SendsTheClientDetails()
        {
            var client = await Connect(NewClient());
            // Info is changed after connecting, so the second details message must carry the new
            // values.
            Info.Platform = ClientPlatform.Mac;
            Info.MachineName = "renamed-box";

            client.SendClientDetails();

            await Eventually(() => Got<ClientDetailsMessage>().Length == 2);
            var details = Got<ClientDetailsMessage>()[1];
            Assert.Equal(ClientPlatform.Mac, details.Platform);
            Assert.Equal("renamed-box", details.MachineName);
            Assert.Equal("M1", details.UniqueID);

            // With client details turned off, SendClientDetails sends nothing and reports no
            // error.
            var withoutDetails = await Connect(NewClient("M2", "K2", withClientDetails: false));
            withoutDetails.SendClientDetails();
            Assert.Empty(Got<ClientDetailsMessage>("M2"));
            Assert.Empty(Errors);
        }

        [Fact]
        public async Task CloseRaisesClosedOnceAndDoesNotReconnect()
        {
            var client = await Connect(NewClient());
            var closed = 0;
            var established = 0;
            client.Closed += () => closed++;
            client.ConnectionEstablished += () => established++;

            client.Close();
            // A second Close must not raise Closed again.
            client.Close();

            Assert.Equal(1, closed);
            Assert.False(client.IsConnected);
            await Eventually(() => Hub.Magnetos["M1"].OpenStreams == 0);
            // The 3 second wait gives room for a reconnect; established staying 0 shows Close
            // stops the maintainer.
            await Task.Delay(3000);
            Assert.Equal(0, established);
        }
    }
}
