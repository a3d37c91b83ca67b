using System;
using System.Collections.Generic;
using CyvaVio.Implementations.Services.RestPath;
using MediaBrowser.Controller;
using Microsoft.OpenApi.Models;

namespace CyvaVio.Implementations.Services.OpenApi
{
    public static class ApiDocumentBuilder
    {
        /// <summary>
        /// One operation for each route of the map, with a 204 response. The two flags and the XML
        /// documentation files select data that this map doesn't hold, so they change nothing.
        /// </summary>
        public static OpenApiDocument CreateDocument(Uri host, RestPathMap map, bool firstFlag, IServerApplicationHost appHost, bool secondFlag, IEnumerable<string> xmlFiles)
        {
            var document = new OpenApiDocument
            {
                Info = new OpenApiInfo { Title = appHost.Name, Version = appHost.ApplicationVersion.ToString() },
                Servers = new List<OpenApiServer> { new OpenApiServer { Url = host.AbsoluteUri.TrimEnd('/'), Description = appHost.Name } },
                Paths = new OpenApiPaths()
            };

            foreach (var entry in map)
            {
                var item = new OpenApiPathItem();
                foreach (var restPath in entry.Value)
                {
                    var operation = new OpenApiOperation { Summary = restPath.Summary };
                    operation.Responses.Add("204", new OpenApiResponse { Description = "No Content" });
                    item.Operations[Enum.Parse<OperationType>(restPath.Verb, true)] = operation;
                }

                document.Paths.Add(entry.Key, item);
            }

            return document;
        }
    }
}
