/*
 * Records an unhandled exception twice: through the given logger, and as a standalone text file
 * holding the exception's full ToString. The file keeps the details even when the logger writes
 * nowhere.
 */
using System;
using System.IO;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Model.Logging;

namespace CyvaVio.Implementations.Logging
{
    public sealed class UnhandledExceptionWriter
    {
        private readonly IApplicationPaths _appPaths;
        private readonly ILogger _logger;

        public UnhandledExceptionWriter(IApplicationPaths appPaths, ILogger logger, ILogManager logManager)
        {
            _appPaths = appPaths;
            _logger = logger;
        }

        /// <summary>
        /// Logs the exception and writes it to a new unhandled_&lt;guid&gt;.txt in the log folder.
        /// </summary>
        public void Log(Exception ex)
        {
            // Logged before the file write, so the log line remains even if creating the file
            // fails.
            _logger.ErrorException("UnhandledException", ex);

            // A fresh GUID per call gives each exception its own file, so none is overwritten.
            var path = Path.Combine(_appPaths.LogDirectoryPath, "unhandled_" + Guid.NewGuid().ToString("N") + ".txt");
            // The folder is created first because WriteAllText throws when it is missing.
            Directory.CreateDirectory(_appPaths.LogDirectoryPath);
            File.WriteAllText(path, ex.ToString());
        }
    }
}
