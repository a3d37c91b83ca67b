/*
 * Marker interface for the encoders the image processor holds in preference order.
 */
namespace MediaBrowser.Controller.Drawing
{
    public interface IImageEncoder
    {
    }
}
