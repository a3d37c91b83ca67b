using System;
using System.Net;
using Microsoft.AspNetCore.Http;

namespace CyvaVio.Implementations.Net
{
    public sealed class WebSocketConnectingEventArgs : EventArgs
    {
        public string Url { get; set; }

        public IQueryCollection QueryString { get; set; }

        public IPAddress RemoteAddress { get; set; }

        /// <summary>
        /// True unless a handler refuses the connection.
        /// </summary>
        public bool AllowConnection { get; set; } = true;
    }
}
