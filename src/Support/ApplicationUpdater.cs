/*
 * Decides whether the server can update itself and, when an update archive is already waiting in
 * the temp update folder, launches an external updater on it. PerformUpdateIfNeeded checks
 * CanSelfUpdate, builds the archive path from GetUpdatePackageFileName and calls
 * UpdateApplication. That method copies the program folder to a temporary location, writes a
 * restart-command file and starts the updater from the copy. A true result means the updater was
 * started; it is not waited on.
 */
using CyvaVio.MacOS;
using CyvaVio.Implementations;
using CyvaVio.Implementations.AppBase;
using CyvaVio.Windows;
using MediaBrowser.Model.System;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Extensions.Logging;
using CyvaVio.Implementations.Logging;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Net;
using MediaBrowser.Model.Logging;

namespace CyvaVio.Support
{
    internal static class ApplicationUpdater
    {
        /// <summary>
        /// Only Windows on x86 or x64, not started with -service, can self-update. Every other
        /// platform or architecture returns false.
        /// </summary>
        public static bool CanSelfUpdate(IEnvironmentInfo environmentInfo, StartupOptions startupOptions)
        {
            if (environmentInfo.OperatingSystem == MediaBrowser.Model.System.OperatingSystem.Windows)
            {
                if (startupOptions.ContainsOption("-service"))
                {
                    return false;
                }

                switch (RuntimeInformation.OSArchitecture)
                {
                    case Architecture.X86:
                        return true;
                    case Architecture.X64:
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A nonempty -updatepackage option wins over every platform rule. The Windows branch falls
        /// through to the generic name on architectures other than x86 and x64, and the {version}
        /// token is returned as is.
        /// </summary>
        public static string GetUpdatePackageFileName(IEnvironmentInfo environmentInfo, StartupOptions options)
        {
            var overrideValue = options.GetOption("-updatepackage");
            if (!string.IsNullOrEmpty(overrideValue))
            {
                return overrideValue;
            }

            if (environmentInfo.OperatingSystem == MediaBrowser.Model.System.OperatingSystem.Windows)
            {
                switch (RuntimeInformation.OSArchitecture)
                {
                    case Architecture.X86:
                        return "cyvavio-win-x86-{version}.7z";
                    case Architecture.X64:
                        return "cyvavio-win-x64-{version}.7z";
                }
            }
            if (environmentInfo.OperatingSystem == MediaBrowser.Model.System.OperatingSystem.Osx)
            {
                return "cyvavio-osx-x64-{version}.zip";
            }

            if (environmentInfo.OperatingSystem == MediaBrowser.Model.System.OperatingSystem.Android)
            {
                return "cyvavio-android_{version}.zip";
            }

            return "cyvavio-netcore_{version}.zip";
        }

        public static bool PerformUpdateIfNeeded(ServerApplicationPaths appPaths, IEnvironmentInfo environmentInfo, MediaBrowser.Model.Logging.ILogger logger, StartupOptions options)
        {
            if (!CanSelfUpdate(environmentInfo, options))
            {
                return false;
            }

            var packageFileName = GetUpdatePackageFileName(environmentInfo, options);
            var archive = Path.Combine(appPaths.TempUpdatePath, packageFileName);

            // No archive means no update: false is returned and startup continues.
            if (File.Exists(archive))
            {
                logger.Info("An update is available from {0}", archive);

                try
                {
                    UpdateApplication(appPaths, archive, logger, Program.GetRestartCommandLine());
                    return true;
                }
                catch (Exception ex)
                {
                    // Updater failures are logged and reported as false, so startup goes on with
                    // the current version.
                    logger.ErrorException("Error running updater.", ex);
                }
            }

            return false;
        }

        private static void UpdateApplication(IApplicationPaths appPaths, string archive, MediaBrowser.Model.Logging.ILogger logger, (string cmd, string args) restartCommandLine)
        {
            // The updater runs from a copy under the system temp folder rather than from
            // ProgramSystemPath, which it receives as its target argument.
            string updaterProgramDataPath = Path.Combine(Path.GetTempPath(), "cyvavio-updater");
            Directory.CreateDirectory(updaterProgramDataPath);
            logger.Info("Copying updater to temporary location");
            CopyDirectory(appPaths.ProgramSystemPath, updaterProgramDataPath);

            string updaterPath = Path.Combine(updaterProgramDataPath, "CyvaVio.Updater");

            // A GUID file name keeps the restart helper unique within TempDirectory. The file
            // holds two UTF-8 lines: the restart command, then its arguments.
            var restartHelperPath = Path.Combine(appPaths.TempDirectory, Guid.NewGuid().ToString("D", CultureInfo.InvariantCulture));
            Directory.CreateDirectory(Path.GetDirectoryName(restartHelperPath)!);
            File.WriteAllLines(restartHelperPath, new[] { restartCommandLine.cmd, restartCommandLine.args }, Encoding.UTF8);

            var logPath = appPaths.LogDirectoryPath;

            // Four quoted arguments in fixed order: archive, program folder, restart helper file,
            // log folder.
            var updaterArguments = string.Format(CultureInfo.InvariantCulture, "\"{0}\" \"{1}\" \"{2}\" \"{3}\"", archive, appPaths.ProgramSystemPath, restartHelperPath, logPath);

            var startInfo = new ProcessStartInfo
            {
                FileName = updaterPath,
                Arguments = updaterArguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                ErrorDialog = false,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = Path.GetDirectoryName(updaterPath)
            };

            logger.Info("{0} {1}", startInfo.FileName, startInfo.Arguments);

            // The process is started but not awaited, so PerformUpdateIfNeeded returns true as
            // soon as it is launched.
            Process.Start(startInfo);
        }

        private static void CopyDirectory(string source, string destination)
        {
            CopyAll(new DirectoryInfo(source), new DirectoryInfo(destination));
        }

        private static void CopyAll(DirectoryInfo source, DirectoryInfo target)
        {
            // Creates the target even when the source is empty. Files already present there are
            // overwritten by CopyTo.
            Directory.CreateDirectory(target.FullName);

            // Copy each file into the new directory.
            foreach (FileInfo fi in source.GetFiles())
            {
                fi.CopyTo(Path.Combine(target.FullName, fi.Name), true);
            }

            // Copy each subdirectory using recursion.
            foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
            {
                // These three folder names are skipped at every depth, not only at the top level,
                // because the check runs in each recursive call.
                if (string.Equals(diSourceSubDir.Name, "dashboard-ui", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(diSourceSubDir.Name, "plugins", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(diSourceSubDir.Name, "comskip", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                DirectoryInfo nextTargetSubDir = target.CreateSubdirectory(diSourceSubDir.Name);
                CopyAll(diSourceSubDir, nextTargetSubDir);
            }
        }
    }
}
