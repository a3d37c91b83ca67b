/*
 * Builds the list of image encoders and hands it to the image processor in a single
 * SetImageEncoders call. Skia is tried first and libvips second, and each is skipped when its
 * -noskia or -novips option is given. A constructor that throws is logged and left out, and both
 * encoders can end up in the list.
 */
using System;
using System.Collections.Generic;
using Emby.Drawing;
using Emby.Drawing.LibVips;
using Emby.Drawing.Skia;
using CyvaVio.Implementations;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Net;
using MediaBrowser.Controller.Drawing;
using MediaBrowser.Model.Globalization;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.System;

namespace CyvaVio
{
    /// <summary>
    /// Class ImageEncoderHelper.
    /// </summary>
    public sealed class ImageEncoderHelper
    {
        /// <summary>
        /// Adds the image encoders.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="imageProcessor">The image processor.</param>
        /// <param name="logManager">The log manager.</param>
        /// <param name="fileSystem">The file system.</param>
        /// <param name="startupOptions">The startup options.</param>
        /// <param name="httpClient">The http client.</param>
        /// <param name="appPaths">The application paths.</param>
        /// <param name="environment">The environment info.</param>
        /// <param name="localizationManager">The localizationManager.</param>
        public static void AddImageEncoders(
            ILogger logger,
            IImageProcessor imageProcessor,
            ILogManager logManager,
            IFileSystem fileSystem,
            StartupOptions startupOptions,
            Func<IHttpClient> httpClient,
            IApplicationPaths appPaths,
            IEnvironmentInfo environment,
            ILocalizationManager localizationManager)
        {
            // Despite its name, this flag only records whether at least one real encoder was
            // added.
            bool requiresTranscodingEncoders = false;

            List<IImageEncoder> list = new List<IImageEncoder>();
            if (!startupOptions.ContainsOption("-noskia"))
            {
                try
                {
                    list.Add(new SkiaEncoder(logManager.GetLogger("Skia"), imageProcessor, appPaths, httpClient, fileSystem, localizationManager, environment));
                    requiresTranscodingEncoders = true;
                }
                catch (Exception ex)
                {
                    // The Skia exception is passed to the log call, while the libvips catch below
                    // logs its message only.
                    logger.Info("Skia not available. Will try next image processor.", ex);
                }
            }

            if (!startupOptions.ContainsOption("-novips"))
            {
                try
                {
                    list.Add(new LibVipsImageProcessor(logManager.GetLogger("libvips"), imageProcessor, fileSystem, appPaths));
                    requiresTranscodingEncoders = true;
                }
                catch
                {
                    logger.Info("LibVips not available. Will try next image processor.");
                }
            }

            // Reached when both options disable the encoders or both constructors throw. For
            // example, with -noskia and a failing libvips constructor the list holds only a
            // NullImageEncoder, so it is never empty.
            if (!requiresTranscodingEncoders)
            {
                // We have to have something
                list.Add(new NullImageEncoder());
            }

            // Called once after all attempts, with the complete list in Skia-then-libvips order.
            imageProcessor.SetImageEncoders(list);
        }
    }
}
