/*
 * Stream helper contract; it declares no members.
 */
namespace MediaBrowser.Model.IO
{
    public interface IStreamHelper
    {
    }
}
