/*
 * Checks at construction that the NetVips module initializer managed to load native libvips, and
 * logs the loaded version; a failed load surfaces as an exception from this constructor, so
 * building the encoder is itself the availability test.
 */
using System;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Drawing;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Logging;
using NetVips;

namespace Emby.Drawing.LibVips
{
    public sealed class LibVipsImageProcessor : IImageEncoder
    {
        /// <summary>
        /// Throws when the native libvips library can't be loaded.
        /// </summary>
        public LibVipsImageProcessor(ILogger logger, IImageProcessor imageProcessor, IFileSystem fileSystem, IApplicationPaths appPaths)
        {
            if (!ModuleInitializer.VipsInitialized)
            {
                // The initializer's stored exception becomes the inner exception, so the native
                // load error's details reach the log.
                throw new InvalidOperationException("libvips could not be loaded", ModuleInitializer.Exception);
            }

            // NetVips.Version with 0, 1 and 2 returns the major, minor and micro numbers, joined
            // here with dots.
            logger.Info("libvips {0} loaded", NetVips.NetVips.Version(0) + "." + NetVips.NetVips.Version(1) + "." + NetVips.NetVips.Version(2));
        }
    }
}
