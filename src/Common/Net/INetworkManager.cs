/*
 * Declares an empty network manager interface, handed to the listener and requests.
 */
namespace MediaBrowser.Common.Net
{
    public interface INetworkManager
    {
    }
}
