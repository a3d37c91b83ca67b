/*
 * An immutable record of machine, operating system, runtime and process facts supplied by whoever
 * creates it; nothing here detects them, and every value is exactly what the constructor was
 * given. The host reads them back to log its environment at startup.
 */
using MediaBrowser.Model.System;

namespace CyvaVio.Implementations.EnvironmentInfo
{
    public sealed class EnvironmentInfo : IEnvironmentInfo
    {
        public EnvironmentInfo(
            string machineName,
            OperatingSystem operatingSystem,
            string operatingSystemName,
            string operatingSystemVersion,
            string runtimeVersion,
            string systemArchitecture,
            string processArchitecture,
            bool isWindowsService)
        {
            MachineName = machineName;
            OperatingSystem = operatingSystem;
            OperatingSystemName = operatingSystemName;
            OperatingSystemVersion = operatingSystemVersion;
            RuntimeVersion = runtimeVersion;
            SystemArchitecture = systemArchitecture;
            ProcessArchitecture = processArchitecture;
            IsWindowsService = isWindowsService;
        }

        public string MachineName { get; }

        public OperatingSystem OperatingSystem { get; }

        public string OperatingSystemName { get; }

        public string OperatingSystemVersion { get; }

        public string RuntimeVersion { get; }

        public string SystemArchitecture { get; }

        public string ProcessArchitecture { get; }

        /// <summary>
        /// True when the creator reported running as a Windows service; the host logs the value as
        /// given.
        /// </summary>
        public bool IsWindowsService { get; }
    }
}
