/*
 * Runs a tray helper program from the system folder next to the server and ends it on dispose. The
 * constructor starts the helper with the local API URL and a normalized language and keeps its
 * Process. Dispose sends a POST asking it to exit, waits up to one second and then kills it. The
 * instance is exposed through the static Current.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Net;
using MediaBrowser.Controller;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.System;

namespace CyvaVio
{
    public sealed class TrayApp : IDisposable
    {
        /// <summary>
        /// Null when the start failed or after the tray has been closed.
        /// </summary>
        private Process _trayIconProcess;

        private ILogger _logger;
        /// <summary>
        /// Called only at close time to send the exit request.
        /// </summary>
        private Func<IHttpClient> _httpClient;
        private IApplicationPaths _appPaths;
        private IEnvironmentInfo _environmentInfo;

        public TrayApp(ILogger logger, IApplicationPaths appPaths, Func<IHttpClient> httpClient, IServerApplicationHost appHost, string language, IEnvironmentInfo environment)
        {
            _logger = logger;
            _appPaths = appPaths;
            _httpClient = httpClient;
            _environmentInfo = environment;

            StartTrayIcon(appHost, language);

            // Set even when the helper failed to start.
            Current = this;
        }

        public void Dispose()
        {
            CloseTrayIcon();
        }

        /// <summary>
        /// For a given culture string, return the string with normalized casing.
        /// </summary>
        private static string NormalizeCulture(string culture)
        {
            // "EN-us" becomes "en-US" and "de" becomes "de". "zh-Hant-TW" has three parts, so it
            // becomes all lowercase "zh-hant-tw".
            string[] dashSplit = culture.Split('-');
            if (dashSplit.Length == 2)
            {
                culture = dashSplit[0].ToLowerInvariant() + "-" + dashSplit[1].ToUpperInvariant();
            }
            else
            {
                culture = culture.ToLowerInvariant();
            }

            return culture;
        }

        private void StartTrayIcon(IServerApplicationHost appHost, string language)
        {
            // Null is replaced here before NormalizeCulture splits the string.
            if (string.IsNullOrEmpty(language))
            {
                language = "en-us";
            }

            language = NormalizeCulture(language);

            var trayPath = Path.Combine(_appPaths.ProgramSystemPath, "embytray");

            var url = appHost.GetLocalHostApiUrl();

            _logger.Info("Tray icon path: {0}", trayPath);

            try
            {
                // The helper gets three quoted arguments: "tray", the URL and the language. If the
                // start fails, the error is logged and the field stays null, so a later close does
                // nothing.
                _trayIconProcess = Process.Start(new ProcessStartInfo
                {
                    FileName = trayPath,
                    Arguments = string.Format("\"tray\" \"{0}\" \"{1}\"", url, language),
                    CreateNoWindow = true,
                    ErrorDialog = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                });
            }
            catch (Exception ex)
            {
                _logger.ErrorException("Error starting tray icon", ex);
            }
        }

        private void CloseTrayIcon()
        {
            var process = _trayIconProcess;

            if (process == null)
            {
                return;
            }

            _logger.Info("Closing tray icon");

            // The process handle is disposed after the exit request, the wait and any kill.
            using (process)
            {
                try
                {
                    // Blocks on the result and disposes the response. Any failure, such as nothing
                    // listening, is logged and the code goes on to the wait.
                    _httpClient().SendAsync(new HttpRequestOptions
                    {
                        Url = "http://127.0.0.1:8024/exit",
                        CancellationToken = CancellationToken.None

                    }, "POST").Result?.Dispose();
                }
                catch (Exception ex)
                {
                    _logger.ErrorException("Error attempting to close tray icon", ex);
                }

                var exited = false;

                try
                {
                    _logger.Info("tray icon WaitForExit");
                    // Waits at most 1000 ms; if the wait throws, exited stays false.
                    exited = process.WaitForExit(1000);
                }
                catch (Exception ex)
                {
                    _logger.ErrorException("Error in WaitForExit", ex);
                }

                if (exited)
                {
                    _logger.Info("tray icon exited");
                }
                else
                {
                    // Runs when the helper did not exit in time or the wait failed. Errors from
                    // Kill are ignored.
                    try
                    {
                        _logger.Info("tray icon Kill");
                        process.Kill();
                    }
                    catch
                    {
                    }
                }
            }

            // Cleared so that a second Dispose returns early.
            _trayIconProcess = null;
        }

        public static TrayApp Current;
    }
}
