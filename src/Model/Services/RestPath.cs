using System;

namespace MediaBrowser.Model.Services
{
    /// <summary>
    /// A route: the path and verb it answers, its summary for the API documents, and what runs it.
    /// </summary>
    public sealed class RestPath
    {
        public RestPath(string path, string verb, string summary, Action<IRequest> execute)
        {
            Path = path;
            Verb = verb;
            Summary = summary;
            Execute = execute;
        }

        public string Path { get; }

        public string Verb { get; }

        public string Summary { get; }

        public Action<IRequest> Execute { get; }
    }
}
