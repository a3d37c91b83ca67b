/*
 * Keeps the program data and program system folders given at construction and derives the log,
 * config, temp and update folders beneath the data folder. Each derived path is combined anew on
 * every read, so a data folder of "/srv/cyvavio" gives a LogDirectoryPath of "/srv/cyvavio/logs".
 */
using System.IO;
using MediaBrowser.Common.Configuration;

namespace CyvaVio.Implementations
{
    public sealed class ServerApplicationPaths : IApplicationPaths
    {
        public ServerApplicationPaths(string programDataPath, string programSystemPath)
        {
            ProgramDataPath = programDataPath;
            ProgramSystemPath = programSystemPath;
        }

        public string ProgramDataPath { get; }

        public string ProgramSystemPath { get; }

        public string LogDirectoryPath => Path.Combine(ProgramDataPath, "logs");

        public string ConfigurationDirectoryPath => Path.Combine(ProgramDataPath, "config");

        public string TempDirectory => Path.Combine(ProgramDataPath, "temp");

        /// <summary>
        /// Where a downloaded update package waits for the next start.
        /// </summary>
        public string TempUpdatePath => Path.Combine(ProgramDataPath, "updates");
    }
}
