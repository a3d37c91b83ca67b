/*
 * Wraps one HttpClient for the host: SendAsync sends a request with any method name and returns
 * the response wrapped in HttpResponseInfo, which the caller must dispose, while GetTempFile
 * streams a download into a uniquely named file under the temp directory. The client lives as long
 * as this object and is released by Dispose.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Net;
using HttpRequestOptions = MediaBrowser.Common.Net.HttpRequestOptions;

namespace CyvaVio.Implementations
{
    public sealed class HttpClientManager : IHttpClient, IDisposable
    {
        /// <summary>
        /// One instance is reused across calls so connections are pooled instead of opened per
        /// request.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient();
        private readonly IApplicationPaths _appPaths;

        public HttpClientManager(IApplicationPaths appPaths)
        {
            _appPaths = appPaths;
        }

        public async Task<HttpResponseInfo> SendAsync(HttpRequestOptions options, string httpMethod)
        {
            // HttpMethod accepts any method token such as GET or POST; the status is not checked
            // here, so a 404 returns normally.
            var request = new HttpRequestMessage(new HttpMethod(httpMethod), options.Url);
            var response = await _httpClient.SendAsync(request, options.CancellationToken).ConfigureAwait(false);
            return new HttpResponseInfo(response);
        }

        /// <summary>
        /// Downloads options.Url to a new file under the temp folder and returns its path. A status
        /// other than success throws.
        /// </summary>
        public async Task<string> GetTempFile(HttpRequestOptions options)
        {
            Directory.CreateDirectory(_appPaths.TempDirectory);
            // The GUID in N form is 32 hex digits without hyphens and with no extension, so
            // concurrent downloads don't collide on a name.
            var path = Path.Combine(_appPaths.TempDirectory, Guid.NewGuid().ToString("N"));

            // ResponseHeadersRead returns once headers arrive, so the body is streamed into the
            // file instead of buffered whole in memory.
            using (var response = await _httpClient.GetAsync(options.Url, HttpCompletionOption.ResponseHeadersRead, options.CancellationToken).ConfigureAwait(false))
            {
                // Throws HttpRequestException on a non-success status before the file is created,
                // so a refused download leaves no empty file behind.
                response.EnsureSuccessStatusCode();
                using var file = File.Create(path);
                await response.Content.CopyToAsync(file, options.CancellationToken).ConfigureAwait(false);
            }

            // Progress is reported once, as 100, after the whole body is written; there are no
            // intermediate reports.
            options.Progress?.Report(100);
            return path;
        }

        public void Dispose()
        {
            _httpClient.Dispose();
        }
    }
}
