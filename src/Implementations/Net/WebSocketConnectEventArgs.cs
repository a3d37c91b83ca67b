/*
 * Event data for an accepted WebSocket: the request URL, query string, the socket itself and the
 * peer's IP address.
 */
using System;
using System.Net;
using Microsoft.AspNetCore.Http;

namespace CyvaVio.Implementations.Net
{
    public sealed class WebSocketConnectEventArgs : EventArgs
    {
        public string Url { get; set; }

        public IQueryCollection QueryString { get; set; }

        public IWebSocket WebSocket { get; set; }

        public IPAddress RemoteAddress { get; set; }
    }
}
