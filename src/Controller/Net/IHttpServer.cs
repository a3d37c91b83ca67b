/*
 * An HTTP server that is started with the ports it listens on and disposed when the host shuts
 * down.
 */
using System;
using System.Collections.Generic;
using CyvaVio.Implementations.HttpServer;

namespace MediaBrowser.Controller.Net
{
    public interface IHttpServer : IDisposable
    {
        void StartServer(IEnumerable<ListenerPrefixInfo> prefixes);
    }
}
