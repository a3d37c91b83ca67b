/*
 * ISystemEvents whose constructor takes a logger and keeps no state.
 */
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.System;

namespace CyvaVio.Implementations
{
    public sealed class SystemEvents : ISystemEvents
    {
        public SystemEvents(ILogger logger)
        {
        }
    }
}
