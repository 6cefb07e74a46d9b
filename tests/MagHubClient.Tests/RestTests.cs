/*
 * Tests the client's request calls against the test hub supplied by HubTest: managing sentinels,
 * deleting magnetos, config and magic links, credential checks, session counts and adopting
 * sessions. States holds the session sync states a client registers when it connects, so tests
 * assign it before calling Connect. Errors collects reported failures as pairs whose second item
 * the tests inspect. Each test starts from a new client made by NewClient, which defaults to the
 * M1 credentials.
 */
using MagHubShared.ClientConnection;
using MagHubShared.SessionSyncState;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace MagHubClient.Tests
{
    public class RestTests : HubTest
    {
        [Fact]
        public async Task ManagesSentinels()
        {
            var client = NewClient();
            var office = await client.CreateSentinel("office");
            var lab = await client.CreateSentinel("lab");
            // Two of the three sessions sit on office and one on lab, so GetSentinelInfo below
            // reports 3 sessions in all and 2 for office.
            States = new[]
            {
                new MagnetoSessionSyncState { SentinelID = office.ID, SessionID = "s1" },
                new MagnetoSessionSyncState { SentinelID = lab.ID, SessionID = "s2" },
                new MagnetoSessionSyncState { SentinelID = office.ID, SessionID = "s3" }
            };
            await Connect(client);

            await client.UpdateSentinelName(lab.UniqueID, "lab & stock");
            // The expected order is the creation order, and the renamed lab keeps its place.
            Assert.Equal(new[] { "office", "lab & stock" }, (await client.GetClusterSentinels()).Select(s => s.Name));
            // Forcing a reconnect of office must leave its sessions in place for the counts read
            // next.
            await client.ForceReconnect(office.UniqueID);
            var (allSessions, officeSessions, info) = await client.GetSentinelInfo(office.ID);
            Assert.Equal((3, 2, office.UniqueID), (allSessions, officeSessions, info.UniqueID));
            await client.DeleteSentinel(office.UniqueID);
            Assert.Equal(new[] { lab.ID }, (await client.GetClusterSentinels()).Select(s => s.ID));

            // Deleting an already deleted sentinel throws, and the exception names the sentinel
            // under the sentinelUniqueID data key.
            var error = await Assert.ThrowsAsync<Exception>(() => client.DeleteSentinel(office.UniqueID));
            Assert.Equal(office.UniqueID, error.Data["sentinelUniqueID"]);
            await Assert.ThrowsAsync<Exception>(() => client.UpdateSentinelName(lab.UniqueID, ""));
            // Wrong credentials make this call yield null rather than throw.
            Assert.Null(await NewClient("M1", "wrong").GetClusterSentinels());
        }

        [Fact]
        public async Task DeletedMagnetoCanNoLongerConnect()
        {
            var client = NewClient();
            // M2 is deleted before any client with its credentials connects.
            await client.DeleteMagneto("M2");

            var deleted = NewClient("M2", "K2");
            // TrySetResult is used so a repeated rejection does not throw on an already completed
            // task; the ten second limit stops the test hanging if no rejection comes.
            var rejected = new TaskCompletionSource<StreamConnectionResult>();
            deleted.ConnectionRejected += r => rejected.TrySetResult(r);
            deleted.StartConnectionMaintainer();
            Assert.Equal(StreamConnectionResult.NotEntitled, await rejected.Task.WaitAsync(TimeSpan.FromSeconds(10)));

            var error = await Assert.ThrowsAsync<Exception>(() => client.DeleteMagneto("M2"));
            // The failed second delete names the magneto under the magnetoUniqueID data key.
            Assert.Equal("M2", error.Data["magnetoUniqueID"]);
        }

        [Fact]
        public async Task GivesAndSendsConfigLinks()
        {
            var client = NewClient();
            var sentinel = await client.CreateSentinel("office");

            var linkID = await client.GetSentinelConfigLinkID(sentinel.UniqueID);
            var (found, link) = await client.GetSentinelConfigLink(sentinel.UniqueID);
            Assert.True(found);
            // The sentinel's link ends with the ID that GetSentinelConfigLinkID returned.
            Assert.EndsWith("/" + linkID, link);
            var (autoFound, autoLink) = await client.GetAutoSentinelConfigLink();
            Assert.True(autoFound);
            Assert.StartsWith("http://127.0.0.1:", autoLink);
            Assert.True((await client.SendMagicLink(sentinel.UniqueID, "it@example.com")).success);
            Assert.True((await client.SendSentinelAutoConfigLink("it@example.com")).Item1);

            // An address without an at sign is refused, and the message quotes it back.
            var (sent, message) = await client.SendSentinelAutoConfigLink("no-address");
            Assert.False(sent);
            Assert.Contains("no-address", message);
        }

        [Fact]
        public async Task ValidatesCredentials()
        {
            Assert.True(await NewClient().IsValidMagnetoCredentials());
            Assert.False(await NewClient("M1", "wrong").IsValidMagnetoCredentials());
        }

        [Fact]
        public async Task CountsEntitledAndRunningSessionsAndGivesZerosOnAFailure()
        {
            States = new[]
            {
                new MagnetoSessionSyncState { SentinelID = 1, SessionID = "s1" },
                new MagnetoSessionSyncState { SentinelID = 1, SessionID = "s2" }
            };
            var client = await Connect(NewClient());

            var counts = await client.GetEntitledAndRunningSessionCountForMagnetosAccount();
            // Running equals the two registered states; entitled comes from the hub's account
            // data.
            Assert.Equal((5, 2), (counts.EntitledCount, counts.RunningCount));

            // Errors is cleared so the single entry checked below can only come from the
            // bad-credential call, which reports a failure with its second item true and falls
            // back to zero counts.
            Errors.Clear();
            var failed = await NewClient("M1", "wrong").GetEntitledAndRunningSessionCountForMagnetosAccount();
            Assert.Equal((0, 0), (failed.EntitledCount, failed.RunningCount));
            Assert.True(Assert.Single(Errors).Item2);
        }

        [Fact]
        public async Task AdoptsSessionsOfAnotherMagneto()
        {
            States = new[] { new MagnetoSessionSyncState { SentinelID = 1, SessionID = "theirs" } };
            var other = await Connect(NewClient("M2", "K2"));
            var client = NewClient();

            // Adoption moves the running session from M2's count to M1's.
            Assert.True(await client.AdoptSessions(new[] { "theirs" }));
            Assert.Equal(1, (await client.GetEntitledAndRunningSessionCountForMagnetosAccount()).RunningCount);
            Assert.Equal(0, (await other.GetEntitledAndRunningSessionCountForMagnetosAccount()).RunningCount);
            // An unknown session ID throws HttpRequestException instead of returning false.
            await Assert.ThrowsAsync<HttpRequestException>(() => client.AdoptSessions(new[] { "unknown" }));
        }
    }
}
