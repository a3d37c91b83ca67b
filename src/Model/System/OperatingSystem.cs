/*
 * The operating systems that IEnvironmentInfo.OperatingSystem can report.
 */
namespace MediaBrowser.Model.System
{
    public enum OperatingSystem
    {
        Windows,
        Linux,
        Osx,
        Bsd,
        Android
    }
}
