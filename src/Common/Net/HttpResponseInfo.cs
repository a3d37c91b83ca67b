/*
 * Wraps an HttpResponseMessage to expose its status code; disposing the wrapper disposes the
 * wrapped message, so whoever holds the wrapper owns the message.
 */
using System;
using System.Net;
using System.Net.Http;

namespace MediaBrowser.Common.Net
{
    public sealed class HttpResponseInfo : IDisposable
    {
        private readonly HttpResponseMessage _response;

        public HttpResponseInfo(HttpResponseMessage response)
        {
            _response = response;
        }

        public HttpStatusCode StatusCode => _response.StatusCode;

        public void Dispose()
        {
            _response.Dispose();
        }
    }
}
