/*
 * Adapts an ASP.NET Core HttpContext to the server's IRequest. Method, path, URL, query and
 * response are read from the context on each access rather than copied, so they always reflect its
 * current state. The matched route is attached afterwards through Init.
 */
using System.Net;
using System.Threading;
using MediaBrowser.Common.Net;
using MediaBrowser.Controller.IO;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;

namespace CyvaVio.Implementations.HttpServer
{
    /// <summary>
    /// An IRequest over Kestrel's HttpContext.
    /// </summary>
    public sealed class NetCoreRequest : IRequest
    {
        private readonly HttpContext _context;

        public NetCoreRequest(HttpContext context, INetworkManager networkManager, IFileSystem fileSystem, IStreamHelper streamHelper, IIOManager ioManager, ILogManager logManager, CancellationToken cancellationToken)
        {
            _context = context;
            Logger = logManager.GetLogger("HttpServer");
        }

        public string HttpMethod => _context.Request.Method;

        public string PathInfo => _context.Request.Path.Value;

        /// <summary>
        /// Path and query in encoded form, without scheme or host; e.g. a request for /a b?x=1
        /// gives /a%20b?x=1.
        /// </summary>
        public string RawUrl => _context.Request.GetEncodedPathAndQuery();

        public IQueryCollection QueryString => _context.Request.Query;

        /// <summary>
        /// IPv4 clients of the dual-mode socket are shown as IPv4.
        /// </summary>
        public IPAddress RemoteIp
        {
            get
            {
                var address = _context.Connection.RemoteIpAddress;
                // An address with the IPv4-mapped ::ffff: prefix becomes its plain IPv4 form;
                // native IPv6 addresses and a null address pass through unchanged.
                return address != null && address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
            }
        }

        public ILogger Logger { get; }

        /// <summary>
        /// Returns the live response, so a status code set through it goes straight to Kestrel.
        /// </summary>
        public HttpResponse Response => _context.Response;

        /// <summary>
        /// The route that matched the request, or null.
        /// </summary>
        public RestPath RestPath { get; private set; }

        /// <summary>
        /// Until Init runs RestPath is null, the same value as when no route matched.
        /// </summary>
        public void Init(RestPath restPath)
        {
            RestPath = restPath;
        }
    }
}
