/*
 * System events contract; it declares no members.
 */
namespace MediaBrowser.Model.System
{
    public interface ISystemEvents
    {
    }
}
