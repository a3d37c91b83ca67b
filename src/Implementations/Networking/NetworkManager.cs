/*
 * INetworkManager whose constructor takes a logger and environment information but stores neither,
 * so it holds no state.
 */
using MediaBrowser.Common.Net;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.System;

namespace CyvaVio.Implementations.Networking
{
    public sealed class NetworkManager : INetworkManager
    {
        public NetworkManager(ILogger logger, IEnvironmentInfo environmentInfo)
        {
        }
    }
}
