/*
 * Registers routes into a path map that ignores case, then finds the route for a request by path
 * first and verb second. GetRestPathForRequest can only return a route after RegisterRestPath has
 * added it.
 */
using System;
using System.Collections.Generic;
using CyvaVio.Implementations.Services.RestPath;

namespace CyvaVio.Implementations.Services
{
    public sealed class ServiceController
    {
        public RestPathMap RestPathMap { get; } = new RestPathMap();

        public void RegisterRestPath(MediaBrowser.Model.Services.RestPath restPath)
        {
            // The list is created on the first route for a path, and paths differing only in case
            // share one list because the map ignores case.
            if (!RestPathMap.TryGetValue(restPath.Path, out var paths))
            {
                RestPathMap[restPath.Path] = paths = new List<MediaBrowser.Model.Services.RestPath>();
            }

            paths.Add(restPath);
        }

        /// <summary>
        /// The route for the verb and path, both compared ignoring case, or null.
        /// </summary>
        public MediaBrowser.Model.Services.RestPath GetRestPathForRequest(ReadOnlySpan<char> httpMethod, ReadOnlySpan<char> pathInfo)
        {
            if (!RestPathMap.TryGetValue(pathInfo.ToString(), out var paths))
            {
                return null;
            }

            // The first registered route with a matching verb wins, so a later duplicate for the
            // same path and verb is never returned.
            foreach (var restPath in paths)
            {
                if (httpMethod.Equals(restPath.Verb, StringComparison.OrdinalIgnoreCase))
                {
                    return restPath;
                }
            }

            return null;
        }
    }
}
