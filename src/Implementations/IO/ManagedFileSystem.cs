/*
 * Implements IFileSystem with direct System.IO calls for creating folders, writing text, and
 * checking and deleting files. Deletion goes through protected virtual hooks carrying a
 * recycle-bin flag, which a subclass can override to change how files and folders are removed; the
 * base versions delete outright.
 */
using System.Collections.Generic;
using System.IO;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.System;

namespace CyvaVio.Implementations.IO
{
    /// <summary>
    /// The file system through System.IO; platform subclasses change how items are deleted.
    /// </summary>
    public class ManagedFileSystem : IFileSystem
    {
        public ManagedFileSystem(
            ILogger logger,
            IEnvironmentInfo environmentInfo,
            string defaultDirectory,
            string tempPath,
            bool enableUnixFileSystem,
            IEnumerable<string> additionalCommonFolders)
        {
        }

        public void CreateDirectory(string path)
        {
            // Also creates missing parent folders, and does nothing when the folder already
            // exists.
            Directory.CreateDirectory(path);
        }

        public string GetDirectoryName(string path)
        {
            // Returns null for a root or null path; e.g. /a/b.txt gives /a.
            return Path.GetDirectoryName(path);
        }

        public void WriteAllText(string path, string text)
        {
            // Overwrites any existing file; the parent folder must already exist.
            File.WriteAllText(path, text);
        }

        public bool FileExists(string path)
        {
            return File.Exists(path);
        }

        public void DeleteFile(string path)
        {
            // Always passes false, so this public delete bypasses any recycle-bin behaviour a
            // subclass adds.
            DeleteFileInternal(path, false);
        }

        protected virtual void DeleteFileInternal(string path, bool sendToRecycleBin)
        {
            // File.Delete does not throw when the file is missing, only when its folder is.
            File.Delete(path);
        }

        protected virtual void DeleteDirectoryInternal(string path, bool recursive, bool sendToRecycleBin)
        {
            // With recursive false, a non-empty folder makes this throw IOException.
            Directory.Delete(path, recursive);
        }
    }
}
