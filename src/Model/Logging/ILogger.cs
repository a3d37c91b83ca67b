using System;

namespace MediaBrowser.Model.Logging
{
    /// <summary>
    /// Writes messages of one named logger. Messages with arguments are formatted like string.Format.
    /// </summary>
    public interface ILogger
    {
        void Debug(string message, params object[] paramList);

        void Info(string message, params object[] paramList);

        void Warn(string message, params object[] paramList);

        void Error(string message, params object[] paramList);

        void ErrorException(string message, Exception exception, params object[] paramList);
    }
}
