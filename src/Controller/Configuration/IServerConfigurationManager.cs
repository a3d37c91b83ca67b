/*
 * Exposes the server configuration the host reads its ports and certificate settings from.
 */
using MediaBrowser.Model.Configuration;

namespace MediaBrowser.Controller.Configuration
{
    public interface IServerConfigurationManager
    {
        ServerConfiguration Configuration { get; }
    }
}
