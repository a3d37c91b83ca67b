using System.Threading.Tasks;

namespace MediaBrowser.Common.Net
{
    public interface IHttpClient
    {
        Task<HttpResponseInfo> SendAsync(HttpRequestOptions options, string httpMethod);

        /// <summary>
        /// Downloads options.Url to a new file and returns its path.
        /// </summary>
        Task<string> GetTempFile(HttpRequestOptions options);
    }
}
