using System;
using System.Collections.Generic;

namespace CyvaVio.Implementations.Services.RestPath
{
    /// <summary>
    /// The routes by path, ignoring case; each path holds one route a verb.
    /// </summary>
    public sealed class RestPathMap : Dictionary<string, List<MediaBrowser.Model.Services.RestPath>>
    {
        public RestPathMap()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }
}
