// Stand-in for the MagHub hub: a plain hub in memory that computes each answer from what the
// client sends and prints every message it gets. It sends no mail and runs no sentinel.
using MagHubShared;
using MagHubShared.ClientConnection;
using MagHubShared.Data_Transfer_Objects;
using MagHubShared.Messaging.Messages.MagnetoMessages;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Utils;

namespace MagHub
{
    public class Magneto
    {
        public string UniqueID { get; set; }
        public string Key { get; set; }
        public int EntitledSessions { get; set; }
        /// <summary>
        /// SessionID → SentinelID: the sessions it registered over the stream or adopted.
        /// </summary>
        public Dictionary<string, long> Sessions { get; } = new Dictionary<string, long>();
        public List<SentinelInfo> Sentinels { get; } = new List<SentinelInfo>();
        /// <summary>
        /// Every message it sent over the stream, in order.
        /// </summary>
        public ConcurrentQueue<object> Received { get; } = new ConcurrentQueue<object>();
        public string AutoConfigLinkID { get; } = GuidExtensions.NewBase32Guid();
        public int OpenStreams;
    }

    public class Hub
    {
        private readonly object _lock = new object();
        /// <summary>
        /// Sentinel UniqueID → the id of its config link.
        /// </summary>
        private readonly Dictionary<string, string> _configLinkIDs = new Dictionary<string, string>();
        private long _lastSentinelID;

        public ConcurrentDictionary<string, Magneto> Magnetos { get; }

        public Hub(string magnetosPath)
        {
            var magnetos = JsonConvert.DeserializeObject<Magneto[]>(File.ReadAllText(magnetosPath));
            Magnetos = new ConcurrentDictionary<string, Magneto>(magnetos.ToDictionary(m => m.UniqueID));
        }

        public WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            var app = builder.Build();
            app.UseWebSockets();
            app.Map("/magneto/stream", Stream);
            app.MapMethods("/api/magneto/{action}", new[] { "GET", "POST" }, Api);
            return app;
        }

        private Magneto Find(IQueryCollection query)
        {
            return Magnetos.TryGetValue(query["uniqueID"].ToString(), out var magneto) && magneto.Key == query["key"] ? magneto : null;
        }

        private async Task Stream(HttpContext context)
        {
            var stopping = context.RequestServices.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping;
            var magneto = Find(context.Request.Query);
            var result = magneto == null || magneto.EntitledSessions == 0 ? StreamConnectionResult.NotEntitled
                : Interlocked.CompareExchange(ref magneto.OpenStreams, 1, 0) != 0 ? StreamConnectionResult.ResourceLimitExceeded
                : StreamConnectionResult.Success;
            Console.WriteLine($"Stream of {context.Request.Query["uniqueID"]}: {result}");
            try
            {
                using (var socket = await context.WebSockets.AcceptWebSocketAsync())
                {
                    await StreamMessages.SendText(socket, result.ToString(), stopping);
                    // A refused client closes the stream itself once it has read the answer.
                    string text;
                    while ((text = await StreamMessages.ReceiveText(socket, stopping)) != null && result == StreamConnectionResult.Success)
                    {
                        await Receive(magneto, socket, StreamMessages.Deserialize(text), stopping);
                    }
                }
            }
            catch (Exception ex) when (ex is WebSocketException || ex is OperationCanceledException)
            {
            }
            finally
            {
                if (result == StreamConnectionResult.Success)
                {
                    magneto.OpenStreams = 0;
                    Console.WriteLine($"Stream of {magneto.UniqueID} closed");
                }
            }
        }

        private async Task Receive(Magneto magneto, WebSocket socket, object message, CancellationToken stopping)
        {
            Console.WriteLine($"{magneto.UniqueID} sent {message.GetType().Name}: {JsonConvert.SerializeObject(message)}");
            magneto.Received.Enqueue(message);
            if (message is RegisteredSessionsMessage registered)
            {
                lock (_lock)
                {
                    magneto.Sessions.Clear();
                    foreach (var state in registered.RegisteredSessionStates)
                    {
                        magneto.Sessions[state.SessionID] = state.SentinelID;
                    }
                }
            }
            else if (message is SyncSessionRequestMessage request)
            {
                bool known;
                lock (_lock)
                {
                    known = magneto.Sentinels.Any(s => s.ID == request.SentinelID);
                }
                var completed = new SessionSyncCompletedMessage
                {
                    SessionID = request.SessionID,
                    SyncRequestID = request.SyncRequestID,
                    Successful = known,
                    ErrorMessage = known ? null : $"Sentinel {request.SentinelID} is not one of {magneto.UniqueID}'s sentinels"
                };
                await StreamMessages.SendText(socket, StreamMessages.Serialize(completed), stopping);
            }
        }

        private async Task<IResult> Api(string action, HttpRequest request)
        {
            var query = request.Query;
            var magneto = Find(query);
            if (action == "ValidateCredentials")
            {
                return Json(new { status = magneto != null ? "ok" : "invalid" });
            }
            if (magneto == null)
            {
                return Results.Unauthorized();
            }
            Console.WriteLine($"{magneto.UniqueID} called {action}{request.QueryString}");
            var adopted = action == "AdoptSessions"
                ? JsonConvert.DeserializeObject<string[]>(await new StreamReader(request.Body).ReadToEndAsync())
                : null;
            var hub = $"{request.Scheme}://{request.Host}/";
            var autoConfigLink = $"{hub}magneto/autoconfig/{magneto.AutoConfigLinkID}";
            lock (_lock)
            {
                var sentinel = magneto.Sentinels.FirstOrDefault(s => s.UniqueID == query["sentinelUniqueID"]);
                var configLink = sentinel == null ? null : $"{hub}sentinel/config/{_configLinkIDs[sentinel.UniqueID]}";
                switch (action)
                {
                    case "GetClusterSentinels":
                        return Json(magneto.Sentinels);
                    case "CreateSentinel":
                        var created = new SentinelInfo { ID = ++_lastSentinelID, UniqueID = GuidExtensions.NewBase32Guid(), Name = query["name"] };
                        magneto.Sentinels.Add(created);
                        _configLinkIDs[created.UniqueID] = GuidExtensions.NewBase32Guid();
                        return Json(created);
                    case "DeleteSentinel":
                        return Outcome(magneto.Sentinels.Remove(sentinel), "Unknown sentinel");
                    case "ForceReconnect":
                        return Outcome(sentinel != null, "Unknown sentinel");
                    case "UpdateSentinelName":
                        if (sentinel == null || string.IsNullOrEmpty(query["newName"]))
                        {
                            return Outcome(false, "Unknown sentinel or empty name");
                        }
                        sentinel.Name = query["newName"];
                        return Outcome(true, null);
                    case "DeleteMagneto":
                        return Outcome(Magnetos.TryRemove(query["magnetoUniqueID"].ToString(), out _), "Unknown magneto");
                    case "GetSentinelInfo":
                        var info = magneto.Sentinels.FirstOrDefault(s => s.ID.ToString() == query["sentinelID"]);
                        if (info == null)
                        {
                            return Results.NotFound();
                        }
                        return Json(new
                        {
                            allSessionCount = magneto.Sessions.Count,
                            associatedSessionsCount = magneto.Sessions.Values.Count(id => id == info.ID),
                            info
                        });
                    case "GetSentinelConfigLinkID":
                        return sentinel == null ? Results.NotFound() : Results.Text(_configLinkIDs[sentinel.UniqueID]);
                    case "GetSentinelMagicLink":
                        return Json(new { success = configLink != null, message = configLink ?? "Unknown sentinel" });
                    case "SendMagicLink":
                        return SendLink(configLink, query["destinationEmail"]);
                    case "SendSentinelAutoConfigLink":
                        return SendLink(autoConfigLink, query["destinationEmail"]);
                    case "GetAutoSentinelConfigLink":
                        return Json(new { success = true, shortenedUrl = autoConfigLink, magnetoUniqueID = magneto.UniqueID });
                    case "GetSessionCountAndEntitledCountForAccount":
                        return Json(new EntitledAndRunningSessionsResult { EntitledCount = magneto.EntitledSessions, RunningCount = magneto.Sessions.Count });
                    case "AdoptSessions":
                        var owners = adopted.Select(id => Magnetos.Values.FirstOrDefault(m => m.Sessions.ContainsKey(id))).ToArray();
                        if (owners.Contains(null))
                        {
                            return Results.BadRequest("Unknown session");
                        }
                        for (int i = 0; i < adopted.Length; i++)
                        {
                            magneto.Sessions[adopted[i]] = owners[i].Sessions[adopted[i]];
                            if (owners[i] != magneto)
                            {
                                owners[i].Sessions.Remove(adopted[i]);
                            }
                        }
                        return Results.Ok();
                    default:
                        return Results.NotFound();
                }
            }
        }

        /// <summary>
        /// No mail is sent: the link and the address are printed.
        /// </summary>
        private static IResult SendLink(string link, string destinationEmail)
        {
            if (link == null || destinationEmail?.Contains('@') != true)
            {
                return Outcome(false, link == null ? "Unknown sentinel" : "Not a mail address: " + destinationEmail);
            }
            Console.WriteLine($"Mail to {destinationEmail}: {link}");
            return Json(new { success = true, message = "Sent to " + destinationEmail });
        }

        private static IResult Outcome(bool success, string failureMessage)
        {
            return Json(new { success, message = success ? null : failureMessage });
        }

        private static IResult Json(object value)
        {
            return Results.Content(JsonConvert.SerializeObject(value), "application/json");
        }
    }
}
