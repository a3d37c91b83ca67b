/*
 * Builds the IEnvironmentInfo for startup from .NET runtime queries and the -os startup option.
 * The operating system is first guessed from Environment.OSVersion, then overridden by
 * RuntimeInformation checks, and finally by -os freebsd. Version and architecture strings from
 * Environment are replaced by RuntimeInformation values. On non-Windows systems the version string
 * is taken from /proc/version when it can be read.
 */
using CyvaVio.MacOS;
using CyvaVio.Implementations;
using CyvaVio.Implementations.EnvironmentInfo;
using CyvaVio.Implementations.IO;
using MediaBrowser.Model.Extensions;
using MediaBrowser.Model.System;
using System;
using System.IO;
using System.Runtime.InteropServices;
using CyvaVio.Windows;
using Microsoft.Extensions.Logging;

namespace CyvaVio.Support
{
    internal static class EnvironmentInfoProvider
    {
        public static IEnvironmentInfo GetEnvironmentInfo(StartupOptions options)
        {
            var operatingSystem = GetOsFromEnvironment();
            // The display name stays the Environment.OSVersion platform name, for example Unix on
            // Linux, even after the operating system value is refined below.
            var operatingSystemDisplayName = Environment.OSVersion.Platform.ToString();
            var operatingSystemVersionString = Environment.OSVersion.Platform.ToString() + " " + Environment.OSVersion.Version?.ToString() + " " + Environment.OSVersion.ServicePack;
            var runtimeVersion = Environment.Version.ToString();
            var systemArchitecture = Environment.Is64BitOperatingSystem ? "X64" : "X86";
            var processArchitecture = Environment.Is64BitProcess ? "X64" : "X86";
            var isWindowsService = false;

            // With -os freebsd this branch sets Windows, and the check further down then changes
            // it to Bsd. The Linux and OSX probes are skipped for that option.
            if (string.Equals(options.GetOption("-os"), "freebsd", StringComparison.OrdinalIgnoreCase))
            {
                operatingSystem = MediaBrowser.Model.System.OperatingSystem.Windows;
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                operatingSystem = MediaBrowser.Model.System.OperatingSystem.Linux;
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                operatingSystem = MediaBrowser.Model.System.OperatingSystem.Osx;
            }

            operatingSystemVersionString = RuntimeInformation.OSDescription;
            runtimeVersion = RuntimeInformation.FrameworkDescription;
            // Enum names are lower-cased, so Arm64 becomes arm64 and X64 becomes x64. These
            // replace the X64 or X86 values set above.
            systemArchitecture = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
            processArchitecture = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
            isWindowsService = WindowsServiceHelpers.IsWindowsService();

            if (options.GetOption("-os").EqualsIgnoreCase("freebsd"))
            {
                operatingSystem = MediaBrowser.Model.System.OperatingSystem.Bsd;
            }

            if (operatingSystem != MediaBrowser.Model.System.OperatingSystem.Windows)
            {
                // Falls back to the OSDescription value when GetUnixVersionInfo returns null.
                operatingSystemVersionString = GetUnixVersionInfo() ?? operatingSystemVersionString;
            }

            return new EnvironmentInfo(
                Environment.MachineName,
                operatingSystem,
                operatingSystemDisplayName,
                operatingSystemVersionString,
                runtimeVersion,
                systemArchitecture,
                processArchitecture,
                isWindowsService);
        }

        private static MediaBrowser.Model.System.OperatingSystem GetOsFromEnvironment()
        {
            // Any platform other than MacOSX or Unix, including Win32NT, maps to Windows.
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.MacOSX:
                    return MediaBrowser.Model.System.OperatingSystem.Osx;
                case PlatformID.Win32NT:
                    return MediaBrowser.Model.System.OperatingSystem.Windows;
                case PlatformID.Unix:
                    return MediaBrowser.Model.System.OperatingSystem.Linux;
                default:
                    return MediaBrowser.Model.System.OperatingSystem.Windows;
            }
        }

        /// <summary>
        /// Returns the first line of /proc/version, cut to 150 characters and then trimmed. A
        /// missing file, a blank first line or any read error gives null.
        /// </summary>
        private static string? GetUnixVersionInfo()
        {
            try
            {
                var procVersionFile = new FileInfo("/proc/version");
                if (procVersionFile.Exists)
                {
                    using StreamReader reader = procVersionFile.OpenText();
                    string? osLine = reader.ReadLine();
                    // Make sure the line is valid before trimming
                    // Also trim any whitespace off the beginning and end
                    if (!string.IsNullOrWhiteSpace(osLine))
                    {
                        // 150 Characters should be easily enough for a valid version string.
                        if (osLine.Length > 150)
                        {
                            // For example, a 200-character line keeps characters 0 to 149.
                            // Trimming happens after the cut, so leading spaces count toward the
                            // 150.
                            osLine = osLine[..150];
                        }

                        return osLine.Trim();
                    }
                }
            }
            catch
            {
            }

            return null;
        }
    }
}
