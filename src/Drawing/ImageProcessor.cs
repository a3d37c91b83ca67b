/*
 * Holds the image encoders chosen by the host, in the order given, and logs their type names on
 * each change; the list is empty until SetImageEncoders is called.
 */
using System.Collections.Generic;
using System.Linq;
using MediaBrowser.Controller.Drawing;
using MediaBrowser.Model.Logging;

namespace Emby.Drawing
{
    public sealed class ImageProcessor : IImageProcessor
    {
        private readonly ILogger _logger;

        public ImageProcessor(ILogger logger)
        {
            _logger = logger;
        }

        public IReadOnlyList<IImageEncoder> ImageEncoders { get; private set; } = new List<IImageEncoder>();

        public void SetImageEncoders(IEnumerable<IImageEncoder> encoders)
        {
            ImageEncoders = encoders.ToList();
            // Example: a Skia encoder followed by a null encoder logs "Image encoders:
            // SkiaEncoder, NullImageEncoder".
            _logger.Info("Image encoders: {0}", string.Join(", ", ImageEncoders.Select(e => e.GetType().Name)));
        }
    }
}
