/*
 * Extends ManagedFileSystem so that deletions meant for the recycle bin are first tried through
 * the macOS Trash via AppKitWrapper. When that call returns false or throws, control passes to the
 * base deletion with the same arguments, so the caller still gets a delete attempt.
 */
using System.Collections.Generic;
using Emby.Drawing;
using CyvaVio.Implementations.IO;
using CyvaVio.Support;
using MediaBrowser.Model.System;
using Microsoft.Extensions.Logging;

namespace CyvaVio.MacOS
{
    public sealed class MacOSFileSystem : ManagedFileSystem
    {
        public MacOSFileSystem(
            MediaBrowser.Model.Logging.ILogger logger,
            IEnvironmentInfo environmentInfo,
            string defaultDirectory,
            string tempPath,
            IEnumerable<string> additionalCommonFolders = null)
            : base(logger, environmentInfo, defaultDirectory, tempPath, false, additionalCommonFolders)
        {

        }

        /// <summary>
        /// The recursive flag is not used by the Trash call, which moves the whole directory. It
        /// only matters on the fallback path.
        /// </summary>
        protected override void DeleteDirectoryInternal(string path, bool recursive, bool sendToRecycleBin)
        {
            if (sendToRecycleBin)
            {
                try
                {
                    if (AppKitWrapper.MoveToRecycleBin(path))
                    {
                        return;
                    }
                }
                catch
                {
                    // It will fall back to the overridden method
                }
            }

            // Reached when recycling was not requested, the Trash call returned false, or it
            // threw. The base method still receives sendToRecycleBin.
            base.DeleteDirectoryInternal(path, recursive, sendToRecycleBin);
        }

        protected override void DeleteFileInternal(string path, bool sendToRecycleBin)
        {
            if (sendToRecycleBin)
            {
                try
                {
                    if (AppKitWrapper.MoveToRecycleBin(path))
                    {
                        return;
                    }
                }
                catch
                {
                    // It will fall back to the overridden method
                }
            }

            base.DeleteFileInternal(path, sendToRecycleBin);
        }
    }
}
