/*
 * Keeps one self-healing message connection to the hub and offers REST calls against the same
 * endpoint. StartConnectionMaintainer runs a background loop that connects, feeds incoming
 * messages into a shared inbox, pushes the registered session sync states, then waits for the
 * connection to close and starts over. Outgoing messages go through an outbox block that writes to
 * the current connection. Request/response exchanges subscribe to the published inbox before
 * posting to the outbox. One cancellation token, cancelled by Close or by a NotEntitled rejection,
 * stops the loop, the retries and the reconnects for good, because nothing resets it.
 */
using MagHubShared;
using MagHubShared.ClientConnection;
using MagHubShared.Data_Transfer_Objects;
using MagHubShared.Messaging.Messages.HubMessages;
using MagHubShared.Messaging.Messages.MagnetoMessages;
using MagHubShared.SessionSyncState;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Utils;

namespace MagHubClient
{
    public class MagnetoClient : ClientBase
    {
        /// <summary>
        /// Read afresh by each SendRegisteredSyncStates call, so a change affects only later sync
        /// runs; with the value 1, each session waits for the previous one's completion reply.
        /// </summary>
        public static int SYNC_CONCURRENCY_LIMIT = 1;
        public readonly string MagnetoUniqueID;
        public readonly string MagnetoKey;
        private MagnetoConnection _magnetoConnection;
        /// <summary>
        /// Given to every connection the maintainer creates; it is readonly, so each reconnect
        /// passes the value supplied to the constructor.
        /// </summary>
        private readonly long _lastMsgReceivedID;
        private readonly string _machineID;
        private readonly string _versionString;
        /// <summary>
        /// Receives errors from background work; the bool is passed as true for errors reported
        /// quietly (connection retries, timer failures) and false for connection and sync errors.
        /// </summary>
        public Action<Exception, bool> ContextException;
        private MagHubClientConnectionState _connectionState;

        public readonly IConnectableObservable<object> MessageInboxObservable;
        /// <summary>
        /// Each live connection is handed this buffer through ConsumeInbox, so messages from
        /// successive reconnects all land in the same inbox.
        /// </summary>
        private readonly BufferBlock<object> _messageInboxQueue;
        /// <summary>
        /// An ActionBlock with default options handles one message at a time, so posted messages
        /// reach the connection in posting order.
        /// </summary>
        public readonly ActionBlock<object> MagnetoMessageOutboxQueue;

        private Task _connectionMaintainerTask;
        public event Action<StreamConnectionResult> ConnectionRejected;
        public event Action ConnectionEstablished;
        public event Action Closed;
        public event Action<MagHubClientConnectionState> ConnectionChanged;
        /// <summary>
        /// False when no connection object exists, such as between a reset and the next successful
        /// connect.
        /// </summary>
        public bool IsConnected => _magnetoConnection?.IsConnected ?? false;
        public MagHubClientConnectionState ConnectionState
        {
            get { return _connectionState; }
            set
            {
                // The event fires only on a real change, so repeated assignments of the same state
                // during retries raise nothing.
                if (value != _connectionState)
                {
                    _connectionState = value;
                    ConnectionChanged?.Invoke(_connectionState);
                }
            }
        }

        /// <summary>
        /// Set from rejected or failed connect attempts and never cleared by a later successful
        /// connect.
        /// </summary>
        public string LastConnectionErrorMessage { get; private set; }

        /// <summary>
        /// Shared by the maintainer, every connection and sync runs; once cancelled it stays
        /// cancelled, so a closed or NotEntitled client cannot reconnect.
        /// </summary>
        private readonly CancellationTokenSource _cancelToken = new CancellationTokenSource();
        private readonly CompositeDisposable _reactiveStreamDisposables = new CompositeDisposable();

        private GetRegisteredSessionSyncStatesDelegate _getRegisteredSessionSyncStates;
        private Func<IClientInfo> _clientDetailsGetter;

        public MagnetoClient(MagHubConfigUrl magHubConfigUrl, string machineID,
            string version, long lastMessageReceived, GetRegisteredSessionSyncStatesDelegate getRegisteredSessionSyncStates, Func<IClientInfo> clientDetailsGetter = null, HttpClient httpClient = null) : base(magHubConfigUrl, httpClient)
        {
            _clientDetailsGetter = clientDetailsGetter;
            _versionString = version;
            _machineID = machineID;
            _lastMsgReceivedID = lastMessageReceived;

            _getRegisteredSessionSyncStates = getRegisteredSessionSyncStates;

            _messageInboxQueue = new BufferBlock<object>();
            // The buffer is expected to complete only after Close has cancelled the token; any
            // earlier completion produces an exception tagged with this client's ids, which faults
            // the continuation task.
            _messageInboxQueue.Completion.ContinueWith(f =>
            {
                if (!_cancelToken.IsCancellationRequested)
                {
                    var exception = new Exception("should not have completed");
                    AddExtendedExceptionData(exception);
                    throw exception;
                }
            });
            // Publish shares one subscription to the buffer among all observers, so every waiting
            // response matcher sees every incoming message instead of competing for it.
            MessageInboxObservable = _messageInboxQueue.AsObservable().Select(PostProcessIncomingMessage).Publish();
            _reactiveStreamDisposables.Add(MessageInboxObservable.Connect()); //Just Publish doesn't auto connect so we must manage the disposable ourselves

            MagnetoMessageOutboxQueue = new ActionBlock<object>(ProcessMagnetoMessage);
            // Same rule as for the inbox: completion is expected only after cancellation, because
            // Close cancels before it completes the blocks.
            MagnetoMessageOutboxQueue.Completion.ContinueWith(f =>
            {
                if (!_cancelToken.IsCancellationRequested)
                {
                    var exception = new Exception("should not have completed");
                    AddExtendedExceptionData(exception);
                    throw exception;
                }
            });

            MagnetoUniqueID = magHubConfigUrl.UniqueID;
            MagnetoKey = magHubConfigUrl.SecurityKey;
        }

        // Used for anonymous exceptions caused inside async handlers
        private void AddExtendedExceptionData(Exception exception)
        {
            // Data.Add throws on a key already present, so an exception passed through this method
            // twice would fail on the second call.
            exception.Data.Add("MagnetoUniqueID", MagnetoUniqueID);
            exception.Data.Add("MagnetoKey", MagnetoKey);
            exception.Data.Add("MachineID", _machineID);
        }

        private void HandleContextException(Exception ex, bool silent)
        {
            AddExtendedExceptionData(ex);
            ContextException?.Invoke(ex, silent);
        }

        private object PostProcessIncomingMessage(object msg)
        {
            // Hands each incoming message to the published stream unchanged.
            return msg;
        }


        public async Task<TResponseType> SendMessageWithExpectedResponse<TResponseType>(CancellationToken cancelToken,
            object msg, Func<TResponseType, bool> expectedMsgPredict)
        {
            // The awaiter subscribes at once, before the message is posted, so a reply that
            // arrives quickly is still caught; without a cancellation token the await lasts until
            // a message of the type matches the predicate.
            var responseMessageAwaiter = MessageInboxObservable.OfType<TResponseType>()
                .FirstAsync(expectedMsgPredict)
                .GetAwaiter();
            
            MagnetoMessageOutboxQueue.Post(msg);
            // Cancelling fails the awaiter with OperationCanceledException, which is how callers
            // such as RequestSessionSync tell cancellation apart from other errors.
            cancelToken.Register(() => responseMessageAwaiter.OnError(new OperationCanceledException()));
            return await responseMessageAwaiter;
        }


        #region ConnectionMaintainer
        public void StartConnectionMaintainer()
        {
            // Calling again while a maintainer task exists does nothing, so there is at most one
            // loop per client through this method.
            if (_connectionMaintainerTask != null) return;
            _connectionMaintainerTask = Task.Run(ConnectionMaintainer);
            // The continuation runs only when the task faulted or was cancelled; a loop that ends
            // after cancellation runs to completion and is not restarted.
            _connectionMaintainerTask.ContinueWith(t =>
            {
                if(!_cancelToken.IsCancellationRequested)
                {
                    // Clearing the field first lets the recursive call pass its guard and start a
                    // new loop before the failure is reported.
                    _connectionMaintainerTask = null;
                    StartConnectionMaintainer();

                    if (t.Status == TaskStatus.Faulted)
                    {
                        HandleContextException(t.Exception, true);
                    }
                    else
                    {
                        HandleContextException(new Exception("Magneto connection maintainer ended unexpectedly"), true);
                    }
                }
            }, TaskContinuationOptions.NotOnRanToCompletion);
        }

        private async Task ConnectionMaintainer()
        {
            // Each outer pass owns one live connection: it connects with retries, then waits for
            // that connection to close before the next pass reconnects.
            while (!_cancelToken.IsCancellationRequested)
            {
                try
                {
                    //trigger for all resources closed / stream returned
                    var connectionClosedTcs = new TaskCompletionSource<object>();
                    // Close cancels the token, which also releases the wait on the current source, so
                    // the maintainer cannot stay blocked on a connection that never reports Closed.
                    // The registration ends with the pass.
                    using var closedRegistration = _cancelToken.Token.Register(() => connectionClosedTcs.TrySetResult(null));

                    // Nulling the field makes the retry loop below run at least once on every
                    // pass.
                    _magnetoConnection = null; //make sure the connection object is null (in case of reset connection request)
                    // The loop also ends when a connection is stored and still open, even if a
                    // later step in the attempt threw.
                    while (!_cancelToken.IsCancellationRequested && (_magnetoConnection == null || _magnetoConnection.IsClosed))
                    {
                        try
                        {
                            ConnectionState = MagHubClientConnectionState.AttemptingConnection;
                            // Each attempt builds a fresh connection object; a failed one is not
                            // reused.
                            var connection = new MagnetoConnection(MagnetoUniqueID, MagnetoKey, _machineID,
                                _versionString, _lastMsgReceivedID, _cancelToken.Token);
    
                            connection.ContextException += Connection_ContextException;
                            // This handler is attached before Connect, so a close at any later
                            // point wakes the wait below. A new source is made per attempt, so a
                            // failed attempt's connection that closed cannot release a newer wait.
                            var attemptClosedTcs = connectionClosedTcs = new TaskCompletionSource<object>();
                            connection.Closed += s => attemptClosedTcs.TrySetResult(null);

                            // The endpoint and socket factory come from the base class.
                            await connection.Connect(HubEndPoint, WebSocketFactory);

                            // Inbox consumption starts before the connection is published in the
                            // field, so replies to the sync requests sent next are not missed.
                            connection.ConsumeInbox(_messageInboxQueue);
                            ConnectionState = MagHubClientConnectionState.SyncingData;
                            // Must be set before the sync call, which reads _magnetoConnection to
                            // hook its Closed event and test IsClosed.
                            _magnetoConnection = connection;

                            // Called with no states, so the states are fetched for this client's
                            // id; a failure here is caught below, but the connection is already
                            // stored, so the loop sees an open connection and goes on to wait for
                            // its close.
                            await SendRegisteredSyncStates();

                            ConnectionState = MagHubClientConnectionState.ConnectionEstablished;
                            // The ack timer is started only for a connection that completed its
                            // initial sync.
                            SetupSyncStateAckTimer(connection);
                            ConnectionEstablished?.Invoke();

                            // now that we are connected and acked inform hub of the client details
                            SendClientDetails();
                            // Leaving here skips the retry delay; the outer pass then waits on
                            // this attempt's close source.
                            break;
                        }
                        catch (ClientRejectedException ex) when (!_cancelToken.IsCancellationRequested)
                        {
                            // Kept for callers that show why the connection was refused.
                            LastConnectionErrorMessage = ex.Message;

                            // A NotEntitled rejection cancels the client token. That stops all
                            // further reconnects.
                            if (ex.Reason != StreamConnectionResult.ResourceLimitExceeded &&
                                ex.Reason == StreamConnectionResult.NotEntitled)
                            {

                                // Exceptions that should NOT retry connection
                                _cancelToken.Cancel();
                            }

                            // Raised for every rejection, also after a NotEntitled one has
                            // cancelled the token.
                            ConnectionRejected?.Invoke(ex.Reason);

                        }
                        catch (Exception ex) when (!_cancelToken.IsCancellationRequested)
                        {
                            HandleContextException(ex, true);
                            LastConnectionErrorMessage = ex.Message;
                        }

                        // The delay is not tied to the token, so a Close during it ends the loop
                        // only after the full 2.5 seconds.
                        await Task.Delay(TimeSpan.FromMilliseconds(2500));
                    }

                    if (!_cancelToken.IsCancellationRequested)
                    {
                        // Resolved by the Closed event of the last attempt or by cancellation;
                        // either way the outer loop then checks the token.
                        await connectionClosedTcs.Task;
                    }
                }
                catch (Exception ex)
                {
                    if (!_cancelToken.IsCancellationRequested)
                    {
                        // The new exception carries only the original message text with a suffix,
                        // not the original exception object.
                        ex = new Exception(ex.Message + "thrown from connection maintainer");
                        HandleContextException(ex, true);
                    }
                }
            }
        }

        /// <summary>
        /// Meant to run once a connection is established; when not connected, the outbox drops the
        /// message.
        /// </summary>
        public void SendClientDetails()
        {
            // Without the getter passed to the constructor (its default is null) there is nothing to send.
            if (_clientDetailsGetter == null) return;
            var details = _clientDetailsGetter.Invoke();

            // The timestamp is local time from DateTime.Now, not UTC.
            var msg = new ClientDetailsMessage
            {
                Timestamp = DateTime.Now,
                UniqueID = MagnetoUniqueID,
                Platform = details.Platform,
                ServiceRunning = details.ServiceRunning,
                Version = details.Version,
                MachineID = details.MachineID,
                MachineName = details.MachineName
            };

            MagnetoMessageOutboxQueue.Post(msg);
        }

        private void SetupSyncStateAckTimer(MagnetoConnection connection)
        {
            // Declared before assignment so the callback can dispose its own timer through the
            // captured variable.
            Timer timer = null;
            timer = new Timer((timerState) =>
            {
                try
                {
                    // Checked before and after fetching states because the getter may take time,
                    // and sending on a dropped connection is skipped.
                    if (!connection.IsConnected)
                    {
                        timer?.Dispose();
                        return;
                    }

                    // Uses the connection's UniqueID, while the sync methods use MagnetoUniqueID.
                    var syncStates = _getRegisteredSessionSyncStates.Invoke(connection.UniqueID);

                    var ack = new SessionSyncAckMessage()
                    {
                        AckedSyncStates = syncStates
                    };

                    if (!connection.IsConnected)
                    {
                        timer?.Dispose();
                        return;
                    }
                    // An empty ack is never sent.
                    if (syncStates.Any())
                    {
                        connection.SendMessage(ack);
                    }
                }
                catch (Exception ex)
                {
                    ContextException?.Invoke(ex, true);
                }
            }, null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(60));
            // Disposing on Closed stops the ticks even when the connection closes between ticks.
            connection.Closed += s =>
            {
                timer.Dispose();
            };
        }

        /// <summary>
        /// Reads states for MagnetoUniqueID and runs the same sync path as the maintainer.
        /// </summary>
        public Task SendRegisteredSyncStatesOnConnect()
        {
            return SendRegisteredSyncStates(_getRegisteredSessionSyncStates.Invoke(MagnetoUniqueID));
        }

        public async Task SendRegisteredSyncStates(MagnetoSessionSyncState[] syncStates = null)
        {
            // if not given syncstates, get the current registered sync states
            if (syncStates == null) {
                syncStates = _getRegisteredSessionSyncStates.Invoke(MagnetoUniqueID);
            }
            
            // Caps the whole run at 30 minutes; requests still waiting then are cancelled.
            var syncCancelToken = new CancellationTokenSource(TimeSpan.FromMinutes(30));
            // A handler is added per call, so each sync run gets cancelled when the current
            // connection closes.
            _magnetoConnection.Closed += _ => {
                syncCancelToken.Cancel();
            };
            
            // A closed connection or a cancelled client ends the run before anything is sent.
            if (_magnetoConnection.IsClosed || _cancelToken.IsCancellationRequested || syncCancelToken.IsCancellationRequested) {
                return;
            }

            var msg = new RegisteredSessionsMessage()
            {
                RegisteredSessionStates = syncStates
            };

            // The full list goes out first, then each state gets its own sync request below.
            MagnetoMessageOutboxQueue.Post(msg);

            int concurrencyLimit = SYNC_CONCURRENCY_LIMIT;
            
            var sw = Stopwatch.StartNew();
            using (SemaphoreSlim semaphore = new SemaphoreSlim(concurrencyLimit)) {
                // Every state starts a task at once, but the semaphore lets only concurrencyLimit
                // of them talk to the hub; with limit 1 and 5 states, each request waits for the
                // previous completion reply. A cancelled token makes WaitAsync throw, which ends
                // the WhenAll with that exception.
                await Task.WhenAll(syncStates.Select(async s => {
                    await semaphore.WaitAsync(syncCancelToken.Token);
                    try {
                        await RequestSessionSync(s, syncCancelToken);
                    } finally {
                        semaphore.Release();
                    }
                }).ToArray());
                sw.Stop();
                // Writes the elapsed time to the console; the stopwatch is stopped only when all
                // requests finished.
                Console.WriteLine($"Took {sw.ElapsedMilliseconds}ms to sync");
            }
        }

        /// <summary>
        /// Returns true when the request was skipped because the connection or a token was already
        /// done, false once a request was sent and answered or failed.
        /// </summary>
        private async Task<bool> RequestSessionSync(MagnetoSessionSyncState magnetoSessionSyncState, CancellationTokenSource syncCancelToken)
        {
            if (_magnetoConnection.IsClosed || _cancelToken.IsCancellationRequested || syncCancelToken.IsCancellationRequested)
            {
                return true;
            }
            // A fresh id per request lets the response match pick this exchange out from other
            // completion messages for the same session.
            string syncRequestId = GuidExtensions.NewBase32Guid();
            var toSend = new SyncSessionRequestMessage()
            {
                SentinelID = magnetoSessionSyncState.SentinelID,
                SessionID = magnetoSessionSyncState.SessionID,
                SyncState = magnetoSessionSyncState,
                SyncRequestID = syncRequestId
            };
            
            try {
                var syncCompleted = await SendMessageWithExpectedResponse<SessionSyncCompletedMessage>(syncCancelToken.Token,
                    toSend, res => res.SessionID == magnetoSessionSyncState.SessionID && res.SyncRequestID == syncRequestId);
                // An unsuccessful reply is reported as a non-quiet error, and the next session
                // still proceeds.
                if (!syncCompleted.Successful) {
                    ContextException?.Invoke(
                        new Exception(
                            $"Error while syncing CloudConnect session {magnetoSessionSyncState.SessionID}. Server message: {syncCompleted.ErrorMessage}"),
                        false);
                }
            } catch (Exception ex) when (!(ex is OperationCanceledException)) {
                ContextException?.Invoke(
                    new Exception(
                        $"Error while syncing CloudConnect session {magnetoSessionSyncState.SessionID}. {ex.Message}",
                        ex),
                    false);
            }

            return false;
        }


        public void SendRegisteredSyncState(MagnetoSessionSyncState syncState)
        {
            // No SyncRequestID is set and no reply is awaited, unlike RequestSessionSync.
            var toSend = new SyncSessionRequestMessage()
            {
                SentinelID = syncState.SentinelID,
                SessionID = syncState.SessionID,
                SyncState = syncState
            };
            // Calls the send directly on the caller's thread instead of posting to the outbox, so
            // it is not ordered after messages still queued there.
            ProcessMagnetoMessage(toSend);
        }

        #endregion

        private void Connection_ContextException(Exception ex)
        {
            // Errors from a connection after Close or a NotEntitled rejection are not reported.
            if (!_cancelToken.IsCancellationRequested) HandleContextException(ex, false);
        }

        #region Outbound message processing

        private void ProcessMagnetoMessage(object msg)
        {
            // While disconnected the message is dropped, not held for the next connection.
            if(IsConnected) _magnetoConnection?.SendMessage(msg);
        }


        #endregion
        

        #region APIs

        //REST API

        
        public async Task<SentinelInfo[]> GetClusterSentinels()
        {
            // Any failure, including a bad status or a parse error, yields null instead of an
            // exception.
            try
            {
                Uri uri = MagHubShared.ApiUriBuilder.CreateMagnetoApiUri(HubEndPoint, MagnetoUniqueID, MagnetoKey, _machineID, "GetClusterSentinels");
                
                using (var res = await _httpClient.GetAsync(uri))
                {
                    res.EnsureSuccessStatusCode();
                    return JsonConvert.DeserializeObject<SentinelInfo[]>(await res.Content.ReadAsStringAsync());
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Creates a new sentinel
        /// </summary>
        /// <returns>new sentinel info</returns>
        public async Task<SentinelInfo> CreateSentinel(string name)
        {
            // The name travels as a query parameter of a GET request; an HTTP error status throws.
            Uri uri = MagHubShared.ApiUriBuilder.CreateMagnetoApiUri(HubEndPoint, MagnetoUniqueID, MagnetoKey, _machineID, "CreateSentinel", ("name", name));

            using (var res = await _httpClient.GetAsync(uri))
            {
                res.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<SentinelInfo>(await res.Content.ReadAsStringAsync());
            }
        }

        public async Task DeleteMagneto(string magnetoUniqueID)
        {
            // The id to delete is a parameter separate from this client's own MagnetoUniqueID,
            // which only authenticates the call.
            Uri uri = MagHubShared.ApiUriBuilder.CreateMagnetoApiUri(HubEndPoint, MagnetoUniqueID, MagnetoKey, _machineID, "DeleteMagneto", ("magnetoUniqueID", magnetoUniqueID));

            using var res = await _httpClient.GetAsync(uri);
            res.EnsureSuccessStatusCode();

            // The server reply is read as an object with success and message fields; the anonymous
            // template only fixes their types.
            var result = JsonConvert.DeserializeAnonymousType(await res.Content.ReadAsStringAsync(), new {success = true, message = ""});
            if (!result.success)
            {
                var ex = new Exception("Error from server while deleting magneto: " + result.message);
                AddExtendedExceptionData(ex);
                ex.Data.Add("magnetoUniqueID", magnetoUniqueID);
                throw ex;
            }
        }

        /// <summary>
        /// Deletes a sentinel
        /// </summary>
        /// <param name="sentinelUniqueID">sentinelID to delete</param>
        /// <param name="shouldUninstall">If true, client will be told to uninstall itself</param>
        /// <exception cref="Exception">Throws if response message not successful</exception>
        public async Task DeleteSentinel(string sentinelUniqueID, bool shouldUninstall = false)
        {
            // The flag is passed as an object query value alongside the sentinel id.
            Uri uri = MagHubShared.ApiUriBuilder.CreateMagnetoApiUri(HubEndPoint, MagnetoUniqueID, MagnetoKey, _machineID, "DeleteSentinel", ("sentinelUniqueID", sentinelUniqueID), ("shouldUninstall", shouldUninstall));

            using (var res = await _httpClient.GetAsync(uri))
            {
                res.EnsureSuccessStatusCode();

                var result = JsonConvert.DeserializeAnonymousType(await res.Content.ReadAsStringAsync(), new { success = true, message = "" });

                if (!result.success)
                {
                    var ex = new Exception("Error from server while deleting sentinel: " + result.message);
                    AddExtendedExceptionData(ex);
                    ex.Data.Add("sentinelUniqueID", sentinelUniqueID);
                    throw ex;
                }
            }
        }

        /// <summary>
        /// A reply with success false becomes an exception carrying the server message and the
        /// sentinel id.
        /// </summary>
        public async Task ForceReconnect(string sentinelUniqueID)
        {
            Uri uri = MagHubShared.ApiUriBuilder.CreateMagnetoApiUri(HubEndPoint, MagnetoUniqueID, MagnetoKey, _machineID, "ForceReconnect", ("sentinelUniqueID", sentinelUniqueID));

            using var res = await _httpClient.GetAsync(uri);
            res.EnsureSuccessStatusCode();

            var result = JsonConvert.DeserializeAnonymousType(await res.Content.ReadAsStringAsync(), new { success = true, message = "" });
            if (!result.success)
            {
                var ex = new Exception("Error from server while forcing reconnect of sentinel: " + result.message);
                AddExtendedExceptionData(ex);
                ex.Data.Add("sentinelUniqueID", sentinelUniqueID);
                throw ex;
            }
        }
        
        public async Task UpdateSentinelName(string sentinelUniqueID, string newName)
        {
            // Same request and error pattern as ForceReconnect, with the new name as an extra
            // query value.
            Uri uri = MagHubShared.ApiUriBuilder.CreateMagnetoApiUri(HubEndPoint, MagnetoUniqueID, MagnetoKey, _machineID, "UpdateSentinelName", ("sentinelUniqueID", sentinelUniqueID), ("newName", newName));

            using var res = await _httpClient.GetAsync(uri);
            res.EnsureSuccessStatusCode();

            var result = JsonConvert.DeserializeAnonymousType(await res.Content.ReadAsStringAsync(), new { success = true, message = "" });
            if (!result.success)
            {
                var ex = new Exception("Error from server while editing agent name: " + result.message);
                AddExtendedExceptionData(ex);
                ex.Data.Add("sentinelUniqueID", sentinelUniqueID);
                throw ex;
            }
        }

        /// <summary>
        /// Unlike the delete calls, a reply with success false is returned to the caller, not
        /// thrown.
        /// </summary>
        public async Task<(bool success, string message)> SendMagicLink(string sentinelUniqueID, string destinationEmail)
        {
            Uri uri = MagHubShared.ApiUriBuilder.CreateMagnetoApiUri(HubEndPoint, MagnetoUniqueID, MagnetoKey, _machineID, "SendMagicLink", ("sentinelUniqueID", sentinelUniqueID), ("destinationEmail", destinationEmail));

            using var res = await _httpClient.GetAsync(uri);
            res.EnsureSuccessStatusCode();

            var result = JsonConvert.DeserializeAnonymousType(await res.Content.ReadAsStringAsync(), new { success = false, message = (string) null });
            return (result.success, result.message);
        }

        public async Task<(bool, string)> GetAutoSentinelConfigLink()
        {
            Uri uri = MagHubShared.ApiUriBuilder.CreateMagnetoApiUri(HubEndPoint, MagnetoUniqueID, MagnetoKey, _machineID, "GetAutoSentinelConfigLink");

            using var res = await _httpClient.GetAsync(uri);
            res.EnsureSuccessStatusCode();

            var result = JsonConvert.DeserializeAnonymousType(await res.Content.ReadAsStringAsync(), new { success = false, message = (string)null, shortenedUrl = (string)null, magnetoUniqueID = (string)null });
            // The string is the shortened link on success and the server message otherwise; for
            // example, a reply with success false and message "denied" returns (false, "denied").
            return (result.success, result.success ? result.shortenedUrl : result.message);
        }
        

        public async Task<(bool, string)> GetSentinelConfigLink(string sentinelUniqueID)
        {
            Uri uri = MagHubShared.ApiUriBuilder.CreateMagnetoApiUri(HubEndPoint, MagnetoUniqueID, MagnetoKey, _machineID, "GetSentinelMagicLink", ("sentinelUniqueID", sentinelUniqueID));

            using var res = await _httpClient.GetAsync(uri);
            res.EnsureSuccessStatusCode();

            // Returns the message field in both cases; no link field is read here.
            var result = JsonConvert.DeserializeAnonymousType(await res.Content.ReadAsStringAsync(), new { success = false, message = (string)null});
            return (result.success, result.message);
        }

        public async Task<(bool, string)> SendSentinelAutoConfigLink(string destinationEmail)
        {
            Uri uri = MagHubShared.ApiUriBuilder.CreateMagnetoApiUri(HubEndPoint, MagnetoUniqueID, MagnetoKey, _machineID, "SendSentinelAutoConfigLink", ("destinationEmail", destinationEmail));

            using var res = await _httpClient.GetAsync(uri);
            res.EnsureSuccessStatusCode();

            var result = JsonConvert.DeserializeAnonymousType(await res.Content.ReadAsStringAsync(), new { success = false, message = (string) null });
            return (result.success, result.message);
        }

        /// <summary>
        /// Returns the total session count, the associated session count and the sentinel info, in
        /// that order.
        /// </summary>
        public async Task<(int, int, SentinelInfo)> GetSentinelInfo(long hubSentinelID)
        {
            Uri uri = MagHubShared.ApiUriBuilder.CreateMagnetoApiUri(HubEndPoint, MagnetoUniqueID, MagnetoKey, _machineID, "GetSentinelInfo", ("sentinelID", hubSentinelID));

            using (var res = await _httpClient.GetAsync(uri))
            {
                res.EnsureSuccessStatusCode();
                var result = JsonConvert.DeserializeAnonymousType(await res.Content.ReadAsStringAsync(), new
                {
                    allSessionCount = 0,
                    associatedSessionsCount = 0,
                    info = (SentinelInfo)null,
                });
                return (result.allSessionCount, result.associatedSessionsCount, result.info);
            }
        }

        public async Task<bool> IsValidMagnetoCredentials()
        {
            Uri uri = MagHubShared.ApiUriBuilder.CreateMagnetoApiUri(HubEndPoint, MagnetoUniqueID, MagnetoKey, _machineID, "ValidateCredentials");

            using var res = await _httpClient.GetAsync(uri);
            res.EnsureSuccessStatusCode();

            var result = JsonConvert.DeserializeAnonymousType(await res.Content.ReadAsStringAsync(), new
            {
                status = ""
            });

            // Only the exact status "ok" counts as valid; any other value, or a missing field,
            // gives false.
            return result.status == "ok";
        }

        public async Task<EntitledAndRunningSessionsResult> GetEntitledAndRunningSessionCountForMagnetosAccount()
        {
            // Starts with zero counts so that any failure returns zeros instead of throwing.
            var result = new EntitledAndRunningSessionsResult {EntitledCount = 0, RunningCount = 0};
            try
            {
                Uri uri = MagHubShared.ApiUriBuilder.CreateMagnetoApiUri(HubEndPoint, MagnetoUniqueID, MagnetoKey, _machineID, "GetSessionCountAndEntitledCountForAccount");

                using (var res = await _httpClient.GetAsync(uri))
                {
                    res.EnsureSuccessStatusCode();
                    result = JsonConvert.DeserializeObject<EntitledAndRunningSessionsResult>(await res.Content.ReadAsStringAsync());
                    return result;
                }
            }
            catch (Exception ex)
            {
                // Failures are reported quietly and the zero counts are returned.
                HandleContextException(ex, true);
                return result;
            }
        }

        #endregion


        public async Task<string> GetSentinelConfigLinkID(string sentinelUniqueID)
        {
            Uri uri = MagHubShared.ApiUriBuilder.CreateMagnetoApiUri(HubEndPoint, MagnetoUniqueID, MagnetoKey, _machineID, "GetSentinelConfigLinkID", ("sentinelUniqueID", sentinelUniqueID));

            using var res = await _httpClient.GetAsync(uri);
            res.EnsureSuccessStatusCode();

            // The body is returned as raw text, without JSON parsing.
            return await res.Content.ReadAsStringAsync();
        }

        public async Task<bool> AdoptSessions(IEnumerable<string> sessionIds)
        {
            var uri = GetAuthorizedMagHubUri("AdoptSessions");

            // The ids go out as a JSON array in the POST body, while credentials stay in the query
            // built by GetAuthorizedMagHubUri.
            var json = JsonConvert.SerializeObject(sessionIds.ToArray());
            using (var result = await _httpClient.PostAsync(
                uri,
                new StringContent(json, Encoding.UTF8, "application/json")))
            {
                // A bad status throws, so the method returns true or throws and never returns
                // false.
                result.EnsureSuccessStatusCode();
                return true;
            }
        }
        
        /// <summary>
        /// Adds this client's credentials and machine id to the action's URI.
        /// </summary>
        private Uri GetAuthorizedMagHubUri(string action, params (string, object)[] queryParams)
        {
            return
                MagHubShared.ApiUriBuilder.CreateMagnetoApiUri(HubEndPoint, MagnetoUniqueID, MagnetoKey, _machineID, action, queryParams);
        }
        #region Disconnect

        public void Close()
        {
            // Close runs once, also after a NotEntitled rejection cancelled the token; later calls
            // do nothing because the stream subscriptions are already disposed.
            if (!_reactiveStreamDisposables.IsDisposed)
            {
                try
                {
                    // Subscribers run before anything shuts down, and a throwing subscriber does
                    // not stop the close.
                    Closed?.Invoke();
                }
                catch(Exception ex)
                {
                    HandleContextException(ex, true);
                }
                // Cancelling before completing the blocks keeps their completion continuations
                // from raising their unexpected-completion errors, and it releases the
                // maintainer's wait on the close source.
                _cancelToken.Cancel();
                _magnetoConnection?.Close();

                // Disconnects the published inbox stream before the buffer completes.
                _reactiveStreamDisposables.Dispose();
                _messageInboxQueue.Complete();
                MagnetoMessageOutboxQueue.Complete();
            }
        }

        #endregion
    }
}
