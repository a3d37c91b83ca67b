/*
 * Connects the listener to the route table and tracks live web sockets. StartServer installs the
 * request and socket callbacks before adding prefixes and starting, so the first request already
 * has a handler. Each request runs its matched route synchronously and gets back only a status
 * code. Sockets join a shared list under a lock when they connect and leave it when they close or
 * when the host is disposed; only the path that removes a socket disposes it, so these paths
 * dispose each socket at most once.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CyvaVio.Implementations.Net;
using CyvaVio.Implementations.Services;
using MediaBrowser.Controller.Net;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Services;

namespace CyvaVio.Implementations.HttpServer
{
    /// <summary>
    /// Runs the routes of the service controller for the listener's requests and keeps its open
    /// web sockets.
    /// </summary>
    public sealed class HttpListenerHost : IHttpServer
    {
        private readonly ILogger _logger;
        private readonly IHttpListener _listener;
        /// <summary>
        /// Guarded by locking the list itself, because connects, closes and Dispose can run on
        /// different threads.
        /// </summary>
        private readonly List<IWebSocket> _webSockets = new List<IWebSocket>();

        public HttpListenerHost(ILogger logger, IHttpListener listener, ServiceController serviceController)
        {
            _logger = logger;
            _listener = listener;
            ServiceController = serviceController;
        }

        public ServiceController ServiceController { get; }

        public void StartServer(IEnumerable<ListenerPrefixInfo> prefixes)
        {
            _listener.RequestHandler = RequestHandler;
            _listener.WebSocketConnected = OnWebSocketConnected;

            // Example: HTTP on 8080 plus HTTPS on 8443 logs "Adding HTTP prefix on port 8080" and
            // then "Adding HTTPS prefix on port 8443".
            foreach (var prefix in prefixes)
            {
                _logger.Info("Adding HTTP{0} prefix on port {1}", prefix.IsHttps ? "S" : string.Empty, prefix.Port);
                _listener.AddPrefix(prefix);
            }

            _listener.OnAddPrefixesComplete();
            _listener.Start();
        }

        /// <summary>
        /// No route answers 404; a route that runs answers 204, one that throws 500.
        /// </summary>
        private Task RequestHandler(IRequest request, RestPath restPath, string url, string path, string sanitizedPath, CancellationToken cancellationToken)
        {
            if (restPath == null)
            {
                request.Response.StatusCode = 404;
                return Task.CompletedTask;
            }

            try
            {
                // The status is set only after Execute returns, so any status a route set itself
                // is overwritten with 204 on success.
                restPath.Execute(request);
                request.Response.StatusCode = 204;
            }
            catch (Exception ex)
            {
                // The exception is logged with the request URL; the client learns only the 500.
                _logger.ErrorException("Error processing request {0}", ex, url);
                request.Response.StatusCode = 500;
            }

            return Task.CompletedTask;
        }

        private void OnWebSocketConnected(WebSocketConnectEventArgs e)
        {
            var socket = e.WebSocket;
            lock (_webSockets)
            {
                _webSockets.Add(socket);
            }

            _logger.Info("Web socket connected from {0} to {1}", e.RemoteAddress, e.Url);
            // Incoming messages are only logged by size; nothing is answered or dispatched.
            socket.OnReceiveBytes = bytes => _logger.Info("Web socket message of {0} bytes from {1}", bytes.Length, e.RemoteAddress);
            // The closure captures this socket, so the handler removes exactly the instance it was
            // attached to.
            socket.Closed += (sender, args) =>
            {
                bool kept;
                lock (_webSockets)
                {
                    kept = _webSockets.Remove(socket);
                }

                _logger.Info("Web socket from {0} closed", e.RemoteAddress);

                // Dispose sends the close frame back; a socket that Dispose below took is
                // already being ended there.
                if (kept)
                {
                    DisposeSocket(socket);
                }
            };
        }

        /// <summary>
        /// Shared by the close handler and Dispose, so one socket failing to close never stops the
        /// others from being closed.
        /// </summary>
        private void DisposeSocket(IWebSocket socket)
        {
            try
            {
                socket.Dispose();
            }
            catch (Exception ex)
            {
                // A socket whose client went away fails the close handshake.
                _logger.Debug("Web socket closed without handshake: {0}", ex.GetBaseException().Message);
            }
        }

        public void Dispose()
        {
            List<IWebSocket> sockets;
            lock (_webSockets)
            {
                // Copies and clears inside the lock but disposes outside it, so Closed handlers
                // fired during disposal can take the lock without deadlocking and find the socket
                // already gone.
                sockets = new List<IWebSocket>(_webSockets);
                _webSockets.Clear();
            }

            foreach (var socket in sockets)
            {
                DisposeSocket(socket);
            }

            // The listener is disposed last, after every tracked socket has been closed.
            _listener.Dispose();
        }
    }
}
