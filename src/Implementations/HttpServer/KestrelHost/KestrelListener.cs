/*
 * Runs the embedded Kestrel web server and hands each incoming request to the application's
 * handlers. Callers first register prefixes with AddPrefix, then call OnAddPrefixesComplete. That
 * call builds and starts the host with one listener per prefix port, routes Kestrel's logging
 * through CustomLoggerProvider and binds sockets through CreateBoundSocket. The constructor stores
 * the instance in the static Current, which KestrelStartup uses to send every request to
 * ProcessHttpContext. That method resolves the route, then passes ordinary requests to
 * RequestHandler and web socket upgrades to ProcessWebSocketRequest, which raises the connecting
 * and connected callbacks. Stop and Dispose cancel the token source and stop the host.
 */
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Common.Net;
using MediaBrowser.Controller.IO;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.AspNetCore.Server.Kestrel.Transport.Sockets;
using Microsoft.AspNetCore.WebSockets;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using CyvaVio.Implementations.Services;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Net;
using MediaBrowser.Model.Services;
using CyvaVio.Implementations.Net;
using ILogger = MediaBrowser.Model.Logging.ILogger;
using WebSocketConnectEventArgs = CyvaVio.Implementations.Net.WebSocketConnectEventArgs;

namespace CyvaVio.Implementations.HttpServer.KestrelHost
{
    public sealed class KestrelListener : IHttpListener
    {
        private IWebHost? _host;
        private ILogger _logger;
        private ILogManager _logManager;

        /// <summary>
        /// Set by every constructor call, so the most recently built listener is the one
        /// KestrelStartup dispatches to. It must be set before the host starts.
        /// </summary>
        internal static KestrelListener? Current;
        private CancellationToken _disposeCancellationToken;

        public Func<Exception, IRequest, bool, bool, CancellationToken, Task> ErrorHandler { get; set; }

        public Func<IRequest, RestPath, string, string, string, CancellationToken, Task> RequestHandler { get; set; }

        public Action<WebSocketConnectingEventArgs> WebSocketConnecting { get; set; }

        public Action<WebSocketConnectEventArgs> WebSocketConnected { get; set; }

        public Func<bool> AllowWebSocketRequests { get; set; }

        /// <summary>
        /// Called on each request rather than captured once, so the current controller is looked up
        /// whenever a route is resolved.
        /// </summary>
        private Func<ServiceController> ServiceController { get; }

        public KestrelListener(
            ILogger logger,
            ILogManager logManager,
            Func<ServiceController> serviceController,
            IServerConfigurationManager config,
            INetworkManager networkManager,
            IFileSystem fileSystem,
            IStreamHelper streamHelper,
            IIOManager ioManager,
            IEnvironmentInfo environmentInfo)
        {
            _networkManager = networkManager;
            _fileSystem = fileSystem;
            _streamHelper = streamHelper;
            _ioManager = ioManager;
            _config = config;
            _logManager = logManager;

            ServiceController = serviceController;
            Current = this;
            _logger = logger;
            _environmentInfo = environmentInfo;

            _disposeCancellationToken = _disposeCancellationTokenSource.Token;
        }

        public void Start()
        {
        }

        private CancellationTokenSource _disposeCancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Filled by AddPrefix and read by SetKestrelOptions when the host is built, so prefixes
        /// added after OnAddPrefixesComplete are not bound.
        /// </summary>
        List<ListenerPrefixInfo> prefixes = new List<ListenerPrefixInfo>();

        private INetworkManager _networkManager;
        private readonly IFileSystem _fileSystem;
        private readonly IStreamHelper _streamHelper;
        private readonly IIOManager _ioManager;
        private IEnvironmentInfo _environmentInfo;
        private readonly IServerConfigurationManager _config;

        public void AddPrefix(ListenerPrefixInfo prefix)
        {
            prefixes.Add(prefix);
        }

        /// <summary>
        /// Returns whether HTTPS listeners may offer HTTP/2. Windows with major version 6 or lower
        /// (for example 6.1) gets false, while version 10 gets true. Linux and BSD always get
        /// false, and any other system gets true.
        /// </summary>
        private bool AllowHttp2()
        {
            if (_environmentInfo.OperatingSystem == MediaBrowser.Model.System.OperatingSystem.Windows)
            {
#pragma warning disable CA1416 // Validate platform compatibility
                if (Environment.OSVersion.Version.Major <= 6)
#pragma warning restore CA1416 // Validate platform compatibility
                {
                    // Not supported on windows 2008 r2
                    return false;
                }
            }
            else if (_environmentInfo.OperatingSystem == MediaBrowser.Model.System.OperatingSystem.Linux)
            {
                return false;
            }
            else if (_environmentInfo.OperatingSystem == MediaBrowser.Model.System.OperatingSystem.Bsd)
            {
                return false;
            }

            return true;
        }

        private void UseHttps(ListenOptions listenOptions, ListenerPrefixInfo prefix)
        {
            listenOptions.UseHttps(options =>
            {
                options.ServerCertificate = prefix.Certificate;
            });
        }

        private void AddPrefix(KestrelServerOptions options, ListenerPrefixInfo prefix)
        {
            // Each prefix listens on all addresses at its port. Plain HTTP prefixes keep Kestrel's
            // default protocols. Only HTTPS prefixes choose between HTTP/1 with HTTP/2 or HTTP/1
            // alone, and attach the prefix certificate.
            options.ListenAnyIP(prefix.Port, listenOptions =>
            {
                if (prefix.IsHttps)
                {
                    if (AllowHttp2())
                    {
                        listenOptions.Protocols = HttpProtocols.Http1AndHttp2;
                    }
                    else
                    {
                        listenOptions.Protocols = HttpProtocols.Http1;
                    }

                    UseHttps(listenOptions, prefix);
                }
            });
        }

        private void SetKestrelOptions(KestrelServerOptions options)
        {
            foreach (var prefix in prefixes)
            {
                AddPrefix(options, prefix);
            }

            // Null limits remove the caps on request body size and on the minimum data rates, so
            // long uploads and slow streaming clients are not cut off. The Server header is left
            // out of responses.
            options.AddServerHeader = false;
            options.Limits.MaxRequestBodySize = null;
            options.Limits.MinRequestBodyDataRate = null;
            options.Limits.MinResponseDataRate = null;
        }

        public void OnAddPrefixesComplete()
        {
            // Must run after every AddPrefix call, because the listener options are built from
            // prefixes here. The default logging providers are cleared so Kestrel logs only
            // through CustomLoggerProvider.
            _host = new WebHostBuilder()
                .UseKestrel(SetKestrelOptions)
                .ConfigureLogging((hostingContext, logging) =>
                {
                    logging.ClearProviders();
                    logging.AddProvider(new CustomLoggerProvider(_logger));
                    // Lets Kestrel's debug messages, its start-up lines among them, reach CustomLogger.
                    logging.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Debug);
                })
                .UseSockets(ConfigureSocketTransportOptions)
                .UseStartup<KestrelStartup>()
                .Build();

            _host.Start();
        }

        public static Socket CreateBoundSocket(EndPoint endpoint)
        {
            // Endpoints that are not IP endpoints, such as Unix socket paths, fall back to
            // Kestrel's default bound socket.
            if (endpoint is not IPEndPoint ipEndpoint)
            {
                return SocketTransportOptions.CreateDefaultBoundListenSocket(endpoint);
            }

            var socket = new Socket(ipEndpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

            // Binding to the IPv6 any address with DualMode lets the same socket accept IPv4
            // clients as well.
            if (ipEndpoint.Address == IPAddress.IPv6Any)
            {
                socket.DualMode = true;
            }

            // A SocketException from this option is ignored, so the bind still goes ahead on
            // systems that reject it.
            try
            {
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
            }
            catch (SocketException) { }

            socket.Bind(endpoint);
            return socket;
        }

        private void ConfigureSocketTransportOptions(SocketTransportOptions options)
        {
            options.CreateBoundListenSocket = CreateBoundSocket;
        }

        public async Task ProcessHttpContext(HttpContext context)
        {
            var request = context.Request;
            var cancellationToken = context.RequestAborted;
            // The request is given RequestAborted, the token that is cancelled when the client
            // disconnects.
            var httpReq = new NetCoreRequest(context, _networkManager, _fileSystem, _streamHelper, _ioManager, _logManager, cancellationToken);
            string? sanitizedPath = null;
            // The route is resolved before the web socket check, so both paths get a request
            // initialised with restPath. restPath may be null when no route matches, and
            // GetSanitizedPathInfo may fill sanitizedPath.
            RestPath? restPath = ServiceController().GetRestPathForRequest(httpReq.HttpMethod.AsSpan(), ServiceHandler.GetSanitizedPathInfo(httpReq.PathInfo.AsSpan(), ref sanitizedPath));
            httpReq.Init(restPath);

            if (context.WebSockets.IsWebSocketRequest)
            {
                await ProcessWebSocketRequest(context, httpReq).ConfigureAwait(false);
                return;
            }

            var path = request.Path;
            // The absolute URL is rebuilt from the scheme, host, base path, path and query. It is
            // passed along with the raw path and the sanitized path, which stays null unless
            // GetSanitizedPathInfo set it.
            var url = UriHelper.BuildAbsolute(
                request.Scheme,
                request.Host,
                request.PathBase,
                request.Path,
                request.QueryString);
            await RequestHandler(httpReq, restPath, url, path.Value, sanitizedPath, cancellationToken).ConfigureAwait(false);
        }

        private async Task ProcessWebSocketRequest(HttpContext ctx, IRequest httpReq)
        {
            // A missing AllowWebSocketRequests callback allows the upgrade. One that returns false
            // refuses it with 503 and aborts the connection.
            if (AllowWebSocketRequests != null && !AllowWebSocketRequests())
            {
                ctx.Response.StatusCode = 503;
                ctx.Abort();
                return;
            }

            var logger = httpReq.Logger;
            try
            {
                var url = httpReq.RawUrl;
                var remoteAddress = httpReq.RemoteIp;

                var eventArgs = new WebSocketConnectingEventArgs
                {
                    Url = url,
                    QueryString = httpReq.QueryString,
                    RemoteAddress = remoteAddress
                };

                // The connecting callback sees the URL, query string and remote address, and its
                // AllowConnection value is read before the upgrade is accepted.
                if (WebSocketConnecting != null)
                {
                    WebSocketConnecting(eventArgs);
                }

                if (eventArgs.AllowConnection)
                {
                    var webSocketContext = await ctx.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);

                    if (WebSocketConnected != null)
                    {
                        var socket = new KestrelWebSocket(webSocketContext, logger);
                        WebSocketConnected(new WebSocketConnectEventArgs
                        {
                            Url = url,
                            QueryString = httpReq.QueryString,
                            WebSocket = socket,
                            RemoteAddress = remoteAddress
                        });

                        // Awaited so this request does not complete until receiving on the socket
                        // ends, which keeps the connection open for its lifetime.
                        await socket.StartReceive().ConfigureAwait(false);
                    }
                }
                else
                {
                    logger.Warn("Web socket connection not allowed");
                    // A refused connection gets 401 and is aborted without upgrading.
                    ctx.Response.StatusCode = 401;
                    ctx.Abort();
                }
            }
            catch (Exception ex)
            {
                // Any failure in the callbacks, the upgrade or receiving is logged and answered
                // with 500 before the connection is aborted.
                logger.ErrorException("AcceptWebSocketAsync error", ex);
                ctx.Response.StatusCode = 500;
                ctx.Abort();
            }
        }

        public Task Stop()
        {
            // Cancelling first signals the dispose token. A host that was never built, because
            // OnAddPrefixesComplete was not called, yields a completed task.
            _disposeCancellationTokenSource.Cancel();
            return _host?.StopAsync() ?? Task.CompletedTask;
        }

        public void Dispose()
        {
            // Blocks until the host has stopped, then disposes it.
            Stop().Wait();
            _host?.Dispose();
        }
    }
}
