/*
 * Shares one log file among every logger it hands out. GetLogger returns light named loggers that
 * forward to Write, which filters by severity, formats the message and appends one timestamped
 * line. Nothing reaches the file until ReloadLogger opens it; lines logged before that go only to
 * the console, and only once AddConsoleOutput has been called. Swapping the file and writing lines
 * take the same lock, so lines from different threads don't interleave.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Model.Logging;

namespace CyvaVio.Implementations.Logging
{
    /// <summary>
    /// Writes every logger's lines to &lt;logDirectory&gt;/&lt;namePrefix&gt;.txt and, once asked, to the
    /// console.
    /// </summary>
    public sealed class SimpleLogManager : ILogManager, IDisposable
    {
        private readonly object _lock = new object();
        private readonly string _logDirectory;
        private readonly string _namePrefix;
        /// <summary>
        /// Null before ReloadLogger and after Dispose; Write then skips the file.
        /// </summary>
        private StreamWriter _file;
        private bool _console;
        private LogSeverity _severity = LogSeverity.Debug;

        public SimpleLogManager(string logDirectory, string namePrefix)
        {
            _logDirectory = logDirectory;
            _namePrefix = namePrefix;
        }

        /// <summary>
        /// Opens the log file for append and sets the lowest severity written.
        /// </summary>
        public Task ReloadLogger(LogSeverity severity, CancellationToken cancellationToken)
        {
            Directory.CreateDirectory(_logDirectory);
            // The writer is opened before taking the lock, so opening the file doesn't block other
            // threads' logging; append mode keeps earlier runs' lines and AutoFlush writes each
            // line through at once.
            var file = new StreamWriter(Path.Combine(_logDirectory, _namePrefix + ".txt"), true) { AutoFlush = true };

            lock (_lock)
            {
                // The old writer is disposed inside the lock, so no Write can be partway through a
                // line on it.
                _file?.Dispose();
                _file = file;
                _severity = severity;
            }

            return Task.CompletedTask;
        }

        public void AddConsoleOutput()
        {
            // Takes effect from the next Write; once enabled, console output is not switched off
            // again.
            _console = true;
        }

        public ILogger GetLogger(string name)
        {
            // Creates a new logger on each call; loggers keep only their name, so several may
            // share one.
            return new Logger(this, name);
        }

        public void Dispose()
        {
            lock (_lock)
            {
                // Later lines still reach the console if enabled, but not the file, until
                // ReloadLogger opens it again.
                _file?.Dispose();
                _file = null;
            }
        }

        private void Write(LogSeverity severity, string name, string message, Exception exception, object[] paramList)
        {
            // Compared by the enum's numeric value; a message below the threshold is dropped
            // before any formatting work.
            if (severity < _severity)
            {
                return;
            }

            // Formatting only when arguments are given lets plain messages keep literal braces,
            // e.g. Info("{x}") logs {x}; a message with both braces and arguments must escape them
            // or string.Format throws FormatException.
            if (paramList != null && paramList.Length > 0)
            {
                message = string.Format(CultureInfo.InvariantCulture, message, paramList);
            }

            // Example: Info("Port {0}", 8080) from the logger named App writes local date and time
            // to the millisecond, then "Info App: Port 8080".
            var line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}: {3}", DateTime.Now, severity, name, message);
            if (exception != null)
            {
                // The exception's ToString, with type, message and stack trace, follows on the
                // next lines.
                line += Environment.NewLine + exception;
            }

            lock (_lock)
            {
                _file?.WriteLine(line);
                if (_console)
                {
                    Console.WriteLine(line);
                }
            }
        }

        /// <summary>
        /// Keeps only the manager and a name; every call forwards to the shared Write with its
        /// severity.
        /// </summary>
        private sealed class Logger : ILogger
        {
            private readonly SimpleLogManager _manager;
            private readonly string _name;

            public Logger(SimpleLogManager manager, string name)
            {
                _manager = manager;
                _name = name;
            }

            public void Debug(string message, params object[] paramList) => _manager.Write(LogSeverity.Debug, _name, message, null, paramList);

            public void Info(string message, params object[] paramList) => _manager.Write(LogSeverity.Info, _name, message, null, paramList);

            public void Warn(string message, params object[] paramList) => _manager.Write(LogSeverity.Warn, _name, message, null, paramList);

            public void Error(string message, params object[] paramList) => _manager.Write(LogSeverity.Error, _name, message, null, paramList);

            /// <summary>
            /// Same Error severity as Error, with the exception appended below the line.
            /// </summary>
            public void ErrorException(string message, Exception exception, params object[] paramList) => _manager.Write(LogSeverity.Error, _name, message, exception, paramList);
        }
    }
}
