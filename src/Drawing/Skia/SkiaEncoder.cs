/*
 * Proves at construction that the native Skia library can be used, then logs its native version; a
 * failure surfaces as an exception from this constructor rather than during later image work.
 */
using System;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Net;
using MediaBrowser.Controller.Drawing;
using MediaBrowser.Model.Globalization;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.System;
using SkiaSharp;

namespace Emby.Drawing.Skia
{
    public sealed class SkiaEncoder : IImageEncoder
    {
        /// <summary>
        /// Throws when the native Skia library can't be loaded.
        /// </summary>
        public SkiaEncoder(ILogger logger, IImageProcessor imageProcessor, IApplicationPaths appPaths, Func<IHttpClient> httpClient, IFileSystem fileSystem, ILocalizationManager localizationManager, IEnvironmentInfo environmentInfo)
        {
            // Allocating and disposing a 1x1 bitmap forces the native library to load now, so a
            // missing library throws here before any real image is handled.
            using (new SKBitmap(1, 1))
            {
            }

            logger.Info("SkiaSharp native library {0} loaded", SkiaSharpVersion.Native);
        }
    }
}
