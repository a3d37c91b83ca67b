/*
 * Carries the target URL, a cancellation token and an optional progress sink for one HTTP request.
 */
using System;
using System.Threading;

namespace MediaBrowser.Common.Net
{
    public class HttpRequestOptions
    {
        public string Url { get; set; }

        public CancellationToken CancellationToken { get; set; }

        public IProgress<double> Progress { get; set; }
    }
}
