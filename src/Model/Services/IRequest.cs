/*
 * One incoming HTTP request as routes see it: the verb, path, raw URL, query, remote IP, a logger
 * and the ASP.NET Core response.
 */
using System.Net;
using MediaBrowser.Model.Logging;
using Microsoft.AspNetCore.Http;

namespace MediaBrowser.Model.Services
{
    public interface IRequest
    {
        string HttpMethod { get; }

        string PathInfo { get; }

        string RawUrl { get; }

        IQueryCollection QueryString { get; }

        IPAddress RemoteIp { get; }

        ILogger Logger { get; }

        HttpResponse Response { get; }
    }
}
