using System;
using System.Threading;
using System.Threading.Tasks;
using CyvaVio.Implementations.Net;
using MediaBrowser.Model.Services;

namespace CyvaVio.Implementations.HttpServer
{
    public interface IHttpListener : IDisposable
    {
        /// <summary>
        /// Called for each request with the matched route (or null), the absolute URL, the path and
        /// the sanitized path when sanitizing changed it.
        /// </summary>
        Func<IRequest, RestPath, string, string, string, CancellationToken, Task> RequestHandler { get; set; }

        Action<WebSocketConnectEventArgs> WebSocketConnected { get; set; }

        void AddPrefix(ListenerPrefixInfo prefix);

        void OnAddPrefixesComplete();

        void Start();

        Task Stop();
    }
}
