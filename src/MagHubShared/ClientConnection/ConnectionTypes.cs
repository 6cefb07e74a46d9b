using System;

namespace MagHubShared.ClientConnection
{
    /// <summary>
    /// Disconnected is the value before any attempt.
    /// </summary>
    public enum MagHubClientConnectionState
    {
        Disconnected,
        AttemptingConnection,
        SyncingData,
        ConnectionEstablished
    }

    /// <summary>
    /// The hub's first frame on a new stream: Success when it takes the stream.
    /// </summary>
    public enum StreamConnectionResult
    {
        Success,
        ResourceLimitExceeded,
        NotEntitled
    }

    public class ClientRejectedException : Exception
    {
        public StreamConnectionResult Reason { get; }

        public ClientRejectedException(StreamConnectionResult reason) : base($"The hub rejected the stream: {reason}")
        {
            Reason = reason;
        }
    }
}
