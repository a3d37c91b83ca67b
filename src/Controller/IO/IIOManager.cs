/*
 * Declares an empty I/O manager interface, taken by the request wrapper's constructor.
 */
namespace MediaBrowser.Controller.IO
{
    public interface IIOManager
    {
    }
}
