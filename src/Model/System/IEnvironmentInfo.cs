/*
 * Host facts: the machine name, the operating system with its name and version, the runtime
 * version, both architectures, and whether it runs as a Windows service.
 */
namespace MediaBrowser.Model.System
{
    public interface IEnvironmentInfo
    {
        string MachineName { get; }

        OperatingSystem OperatingSystem { get; }

        string OperatingSystemName { get; }

        string OperatingSystemVersion { get; }

        string RuntimeVersion { get; }

        string SystemArchitecture { get; }

        string ProcessArchitecture { get; }

        bool IsWindowsService { get; }
    }
}
