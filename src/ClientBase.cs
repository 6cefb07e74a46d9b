using MagHubShared;
using System;
using System.Net.Http;
using System.Net.WebSockets;

namespace MagHubClient
{
    /// <summary>
    /// What every hub client shares: the hub's end point, the HTTP client for the REST API and the
    /// factory of the stream's sockets.
    /// </summary>
    public abstract class ClientBase
    {
        protected readonly HttpClient _httpClient;

        public Uri HubEndPoint { get; }

        public Func<ClientWebSocket> WebSocketFactory { get; set; } = () => new ClientWebSocket();

        protected ClientBase(MagHubConfigUrl magHubConfigUrl, HttpClient httpClient = null)
        {
            HubEndPoint = magHubConfigUrl.HubEndPoint;
            _httpClient = httpClient ?? new HttpClient();
        }
    }
}
