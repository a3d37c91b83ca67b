using MediaBrowser.Controller.Drawing;

namespace Emby.Drawing
{
    /// <summary>
    /// Stands in when no real encoder could be loaded.
    /// </summary>
    public sealed class NullImageEncoder : IImageEncoder
    {
    }
}
