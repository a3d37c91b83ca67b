/*
 * Starts the server process and keeps its main thread as a dispatcher for work queued by the
 * hosted service. Main passes a single-instance check, sets the SQLite provider, builds the app
 * paths, logging and a global exception handler, and may exit at once so an update can run.
 * RunApplication hands shared state to HostedService through static fields, starts a generic host
 * and loops until the host ends, running queued actions between waits. Restart and Shutdown set
 * static flags and stop the host; Main then reads those flags to exit with a code or relaunch
 * itself.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CyvaVio.Support;
using CyvaVio.Implementations;
using CyvaVio.Implementations.Logging;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.System;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace CyvaVio
{
    internal sealed class Program
    {
        /// <summary>
        /// Set in Main once logging is ready; the dispatch loop passes it along when it runs queued
        /// actions.
        /// </summary>
        private static ILogger _logger;
        /// <summary>
        /// Shared with HostedService; actions placed here run on the main thread in the
        /// RunApplication loop.
        /// </summary>
        private static readonly ActionQueue actionQueue = new ActionQueue();

        /// <summary>
        /// Defines the entry point of the application.
        /// </summary>
        private static int Main(string[] args)
        {
            Thread.CurrentThread.Name = "Emby Main Thread";

            var appFilePath = System.Reflection.Assembly.GetEntryAssembly().Location;

            // The instance hold lasts until this block ends, which is after any relaunch process
            // has been started.
            using (var singleInstance = new SingleInstanceRunner())
            {
                var startupOptions = new StartupOptions(Environment.GetCommandLineArgs());

                // A -skipsingleinstance value of "true" in any case skips the check. If the check
                // also fails, nothing runs and Main returns 0, because _shutdownExitCode is still
                // its default.
                if (string.Equals(startupOptions.GetOption("-skipsingleinstance"), "true", StringComparison.OrdinalIgnoreCase)
                    || singleInstance.CanRun(appFilePath, 5000))
                {
                    // The SQLite provider must be set before any database is opened.
                    SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_sqlite3());

                    var programDataPath = startupOptions.GetOption("-programdata");

                    var environmentInfo = EnvironmentInfoProvider.GetEnvironmentInfo(startupOptions);

                    var appPaths = ApplicationPathProvider.CreateApplicationPaths(
                        appFilePath,
                        programDataPath,
                        environmentInfo);

                    using (var logManager = new SimpleLogManager(appPaths.LogDirectoryPath, "cyvavio"))
                    using (new GlobalExceptionHandler(appPaths, logManager))
                    {
                        // Blocks until the reload finishes, so the lines logged after it are
                        // written at Debug level.
                        logManager.ReloadLogger(LogSeverity.Debug, CancellationToken.None).Wait();

                        logManager.AddConsoleOutput();

                        var logger = _logger = logManager.GetLogger("Main");

                        logger.Info("Application path: {0}", appFilePath);

                        // When the updater reports true, the app is not started and the process
                        // ends with code 0.
                        if (ApplicationUpdater.PerformUpdateIfNeeded(appPaths, environmentInfo, logger, startupOptions))
                        {
                            logger.Info("Exiting to perform application update.");
                            return 0;
                        }

                        RunApplication(appPaths, logManager, environmentInfo, startupOptions);

                        logger.Info("Shutdown complete");
                    }

                    // This is nonzero only when Restart parsed -restartexitcode. For example, a
                    // value of 3 ends the process with code 3 and no relaunch.
                    if (_shutdownExitCode != 0)
                    {
                        Environment.Exit(_shutdownExitCode);
                        return _shutdownExitCode;
                    }

                    // Set only by Restart when no valid exit code was given; waits 10 s on Windows
                    // and 60 s elsewhere before launching the new process.
                    if (_restartOnShutdown)
                    {
                        Thread.Sleep(environmentInfo.OperatingSystem == MediaBrowser.Model.System.OperatingSystem.Windows ? 10000 : 60000);
                        var restartCommandLine = GetRestartCommandLine();
                        Process.Start(restartCommandLine.Command, restartCommandLine.Arguments);
                    }
                }
            }

            return _shutdownExitCode;
        }

        public static (string Command, string Arguments) GetRestartCommandLine()
        {
            var module = Process.GetCurrentProcess().MainModule;
            var filename = module.FileName;

            var commandLineArgs = Environment.GetCommandLineArgs().ToList();

            // The check ignores case, so repeated restarts add the flag only once.
            if (!commandLineArgs.Contains("-noautorunwebapp", StringComparer.OrdinalIgnoreCase))
            {
                commandLineArgs.Add("-noautorunwebapp");
            }

            // An argument with a space or a quote is quoted, and its quotes and the backslashes
            // before them escaped, so that it reaches the new process whole.
            var arguments = string.Join(" ", commandLineArgs.Select(arg => arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0
                ? arg
                : "\"" + Regex.Replace(Regex.Replace(arg, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\""));

            // For example, c"d becomes "c\"d", x y\ becomes "x y\\", and an empty argument becomes
            // "".
            return (filename, arguments);
        }

        /// <summary>
        /// If the assignment throws, the error is logged under "App" and startup carries on.
        /// </summary>
        private static void SetSslProtocols(ILogManager logManager)
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            }
            catch (Exception ex)
            {
                logManager.GetLogger("App").ErrorException("Error setting ServicePointManager.SecurityProtocol", ex);
            }
        }

        /// <summary>
        /// Set by RunApplication; Shutdown does nothing while it is null.
        /// </summary>
        private static IHost _host;

        /// <summary>
        /// Runs the application.
        /// </summary>
        private static void RunApplication(ServerApplicationPaths appPaths, ILogManager logManager, IEnvironmentInfo environmentInfo, StartupOptions options)
        {
            SetSslProtocols(logManager);

            // The host creates HostedService itself, so its inputs go through static fields. They
            // must be set before the host is built and run.
            HostedService.actionQueue = actionQueue;
            HostedService.appPaths = appPaths;
            HostedService.environmentInfo = environmentInfo;
            HostedService.getRestartCommandLineFn = GetRestartCommandLine;
            HostedService.logManager = logManager;
            HostedService.options = options;

            _host = new HostBuilder()
                .ConfigureHostConfiguration(configHost => { })
                .ConfigureAppConfiguration((hostContext, configApp) => { })
                .ConfigureServices((hostContext, services) =>
                {
                    services.AddHostedService<HostedService>();
                })
                .Build();

            // Not awaited, so this thread stays free to run queued actions.
            Task task = _host.RunAsync();

            while (true)
            {
                Task actionTask = actionQueue.WaitForAction();
                // WaitAny returns the index in argument order: 0 means the host has ended and 1
                // means an action is queued. A new wait task is taken on each pass.
                var index = Task.WaitAny(task, actionTask);
                if (index == 0)
                {
                    // App host stopped. Host.Run will have called WaitForShutdown, so we're completely done.
                    break;
                }

                if (index == 1)
                {
                    ActionQueue.ExecuteQueuedActions(actionQueue, _logger);
                }
            }
        }

        /// <summary>
        /// Starts stopping the host. The RunApplication loop sees the host task finish and returns
        /// to Main.
        /// </summary>
        public static void Shutdown(CancellationToken cancellationToken)
        {
            _host?.StopAsync(cancellationToken);
        }

        public static void Restart(StartupOptions startupOptions, CancellationToken cancellationToken)
        {
            // Parsed as an invariant integer; "7" gives exit code 7. A missing or non-numeric
            // value sets the relaunch flag instead.
            if (int.TryParse(startupOptions.GetOption("-restartexitcode"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int exitCode))
            {
                _shutdownExitCode = exitCode;
            }
            else
            {
                _restartOnShutdown = true;
            }

            Shutdown(cancellationToken);
        }

        /// <summary>
        /// Both flags are written by Restart and read by Main after the host has stopped.
        /// </summary>
        private static bool _restartOnShutdown;
        private static int _shutdownExitCode;
    }
}
