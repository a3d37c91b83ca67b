/*
 * ISystemEvents for Windows whose constructor takes a logger and a network manager but stores
 * neither.
 */
using MediaBrowser.Common.Net;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.System;

namespace CyvaVio.Windows
{
    public sealed class WindowsSystemEvents : ISystemEvents
    {
        public WindowsSystemEvents(ILogger logger, INetworkManager networkManager)
        {
        }
    }
}
