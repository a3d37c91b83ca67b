/*
 * INetworkManager for Windows whose constructor takes a logger and environment information but
 * stores neither.
 */
using MediaBrowser.Common.Net;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.System;

namespace CyvaVio.Windows
{
    public sealed class WindowsNetworkManager : INetworkManager
    {
        public WindowsNetworkManager(ILogger logger, IEnvironmentInfo environmentInfo)
        {
        }
    }
}
