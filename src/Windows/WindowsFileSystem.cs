/*
 * Windows ManagedFileSystem that passes every constructor argument straight to the base and sets
 * the base's boolean flag to false, where LinuxFileSystem passes true.
 */
using System.Collections.Generic;
using CyvaVio.Implementations.IO;
using MediaBrowser.Model.System;

namespace CyvaVio.Windows
{
    public sealed class WindowsFileSystem : ManagedFileSystem
    {
        public WindowsFileSystem(
            MediaBrowser.Model.Logging.ILogger logger,
            IEnvironmentInfo environmentInfo,
            string defaultDirectory,
            string tempPath,
            IEnumerable<string> additionalCommonFolders = null)
            : base(logger, environmentInfo, defaultDirectory, tempPath, false, additionalCommonFolders)
        {
        }
    }
}
