using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace MagHubShared.ClientConnection
{
    /// <summary>
    /// One stream between a magneto and the hub, from Connect until it closes.
    /// </summary>
    public class MagnetoConnection
    {
        private readonly string _key;
        private readonly string _machineID;
        private readonly string _version;
        private readonly long _lastMsgReceivedID;
        private readonly CancellationToken _cancelToken;
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1);
        private ClientWebSocket _socket;
        private int _closed;

        public string UniqueID { get; }
        public bool IsClosed => Volatile.Read(ref _closed) == 1;
        public bool IsConnected => !IsClosed && _socket?.State == WebSocketState.Open;

        /// <summary>
        /// Raised once, when the stream closes or fails or Close is called; not for a failed Connect.
        /// </summary>
        public event Action<MagnetoConnection> Closed;
        /// <summary>
        /// A failure of the open stream; closing or cancelling it is not reported.
        /// </summary>
        public event Action<Exception> ContextException;

        public MagnetoConnection(string uniqueID, string key, string machineID, string version,
            long lastMsgReceivedID, CancellationToken cancelToken)
        {
            UniqueID = uniqueID;
            _key = key;
            _machineID = machineID;
            _version = version;
            _lastMsgReceivedID = lastMsgReceivedID;
            _cancelToken = cancelToken;
        }

        /// <summary>
        /// Opens the hub's stream. The hub's first frame names a StreamConnectionResult: anything but
        /// Success closes the socket and throws ClientRejectedException.
        /// </summary>
        public async Task Connect(Uri hub, Func<ClientWebSocket> webSocketFactory)
        {
            var query = ApiUriBuilder.CreateQuery(new (string, object)[]
            {
                ("uniqueID", UniqueID), ("key", _key), ("machineID", _machineID), ("version", _version),
                ("lastMsgReceivedID", _lastMsgReceivedID)
            });
            var streamUri = new UriBuilder(new Uri(hub, "magneto/stream?" + query))
            {
                Scheme = hub.Scheme == Uri.UriSchemeHttps ? "wss" : "ws"
            };

            _socket = webSocketFactory();
            await _socket.ConnectAsync(streamUri.Uri, _cancelToken);
            var result = Enum.Parse<StreamConnectionResult>(await StreamMessages.ReceiveText(_socket, _cancelToken));
            if (result != StreamConnectionResult.Success)
            {
                _socket.Dispose();
                throw new ClientRejectedException(result);
            }
        }

        /// <summary>
        /// Posts every message of the stream to target, until the stream closes.
        /// </summary>
        public void ConsumeInbox(ITargetBlock<object> target)
        {
            Task.Run(async () =>
            {
                try
                {
                    string text;
                    while ((text = await StreamMessages.ReceiveText(_socket, _cancelToken)) != null)
                    {
                        target.Post(StreamMessages.Deserialize(text));
                    }
                }
                catch (Exception ex)
                {
                    if (!_cancelToken.IsCancellationRequested && !IsClosed)
                    {
                        ContextException?.Invoke(ex);
                    }
                }
                Close();
            });
        }

        /// <summary>
        /// One send at a time, in the order of the calls: the ack timer and the outbox both send.
        /// </summary>
        public async Task SendMessage(object msg)
        {
            await _sendLock.WaitAsync();
            try
            {
                await StreamMessages.SendText(_socket, StreamMessages.Serialize(msg), _cancelToken);
            }
            catch (Exception ex) when (!_cancelToken.IsCancellationRequested && !IsClosed)
            {
                ContextException?.Invoke(ex);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        public void Close()
        {
            if (Interlocked.Exchange(ref _closed, 1) == 0)
            {
                _socket?.Dispose();
                Closed?.Invoke(this);
            }
        }
    }
}
