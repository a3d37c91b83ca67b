/*
 * Four log levels, Debug, Info, Warn and Error, numbered 0 to 3.
 */
namespace MediaBrowser.Model.Logging
{
    public enum LogSeverity
    {
        Debug,
        Info,
        Warn,
        Error
    }
}
