/*
 * Linux ManagedFileSystem that passes every constructor argument straight to the base and sets the
 * base's boolean flag to true, where WindowsFileSystem passes false.
 */
using System.Collections.Generic;
using CyvaVio.Implementations.IO;
using MediaBrowser.Model.System;

namespace CyvaVio.Linux
{
    public sealed class LinuxFileSystem : ManagedFileSystem
    {
        public LinuxFileSystem(
            MediaBrowser.Model.Logging.ILogger logger,
            IEnvironmentInfo environmentInfo,
            string defaultDirectory,
            string tempPath,
            IEnumerable<string> additionalCommonFolders = null)
            : base(logger, environmentInfo, defaultDirectory, tempPath, true, additionalCommonFolders)
        {
        }
    }
}
