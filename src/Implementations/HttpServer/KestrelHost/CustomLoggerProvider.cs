/*
 * Adapts Microsoft.Extensions.Logging to the MediaBrowser logger so the web host's log output ends
 * up in the application log. The provider builds one CustomLogger around the given logger and
 * hands that same instance out for every category name, so the category is dropped. CustomLogger
 * reports every level as enabled, formats each entry with the caller's formatter and maps its
 * level onto a MediaBrowser logging method.
 */
using System;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Services;
using Microsoft.Extensions.Logging;

namespace CyvaVio.Implementations.HttpServer.KestrelHost
{
    public sealed class CustomLoggerProvider : ILoggerProvider
    {
        private CustomLogger customLogger;

        public CustomLoggerProvider(MediaBrowser.Model.Logging.ILogger logger)
        {
            customLogger = new CustomLogger(logger);
        }

        public Microsoft.Extensions.Logging.ILogger CreateLogger(string categoryName)
        {
            return customLogger;
        }

        public void Dispose()
        {

        }
    }

    public sealed class CustomLogger : Microsoft.Extensions.Logging.ILogger
    {
        private MediaBrowser.Model.Logging.ILogger? _logger;

        public CustomLogger(MediaBrowser.Model.Logging.ILogger? logger)
        {
            _logger = logger;
        }

        public IDisposable? BeginScope<TState>(TState state)
        {
            return null;
        }

        public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel)
        {
            // Returning true means only the logging builder's minimum level limits what reaches
            // Log.
            return true;
        }

        public void Log<TState>(Microsoft.Extensions.Logging.LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // The message is formatted once up front. Trace and Debug both go to Debug, and Error
            // and Critical both go to the error methods. A level without a case, such as None,
            // writes nothing.
            var message = formatter(state, exception);
            switch (logLevel)
            {
                case Microsoft.Extensions.Logging.LogLevel.Trace:
                case Microsoft.Extensions.Logging.LogLevel.Debug:
                    _logger.Debug(message);
                    break;
                case Microsoft.Extensions.Logging.LogLevel.Information:
                    _logger.Info(message);
                    break;
                case Microsoft.Extensions.Logging.LogLevel.Warning:
                    _logger.Warn(message);
                    break;
                case Microsoft.Extensions.Logging.LogLevel.Error:
                case Microsoft.Extensions.Logging.LogLevel.Critical:
                    // The exception is passed on only when one is present, so the error entry
                    // carries its details.
                    if (exception != null)
                    {
                        _logger.ErrorException(message, exception);
                    }
                    else
                    {
                        _logger.Error(message);
                    }

                    break;
            }
        }
    }
}
