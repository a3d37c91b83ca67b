/*
 * Boots the server when the generic host calls StartAsync and tears it down in StopAsync.
 * StartAsync picks OS-specific file system, network, power and system-event services, falling back
 * to portable or no-op ones. It then builds the CoreAppHost and an optional tray icon, and runs
 * Init, image encoder registration and startup tasks in that order. The static fields must be
 * assigned before the constructor runs, since both the constructor and StartAsync read them. With
 * -writeopenapi the run ends after writing OpenAPI files; otherwise the host's shutdown and
 * restart events are routed to Program.
 */
#nullable disable
#pragma warning disable CS1591

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Emby.Drawing;
using Emby.Drawing.LibVips;
using Emby.Drawing.Skia;
using CyvaVio.Implementations;
using CyvaVio.Implementations.AppBase;
using CyvaVio.Implementations.HttpServer;
using CyvaVio.Implementations.IO;
using CyvaVio.Implementations.Networking;
using CyvaVio.Implementations.Services.OpenApi;
using CyvaVio.Implementations.Services.RestPath;
using CyvaVio.Support;
using CyvaVio.Windows;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Net;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Drawing;
using MediaBrowser.Controller.Net;
using MediaBrowser.Model.Globalization;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.System;
using Microsoft.Extensions.Hosting;
using Microsoft.OpenApi.Models;
using Microsoft.OpenApi.Writers;
using OperatingSystem = MediaBrowser.Model.System.OperatingSystem;

namespace CyvaVio
{
    public sealed class HostedService : IHostedService
    {
        /// <summary>
        /// Static state shared with the rest of the program; nothing in this class assigns it, so
        /// it has to be populated before an instance is created.
        /// </summary>
        internal static ServerApplicationPaths appPaths;
        internal static ILogManager logManager;
        internal static IEnvironmentInfo environmentInfo;
        internal static StartupOptions options;

        private CoreAppHost appHost;
        private ILogger logger;

        private TrayApp trayIcon;
        /// <summary>
        /// Receives the tray and host disposal actions in StopAsync and is also handed to each
        /// platform power management implementation.
        /// </summary>
        internal static ActionQueue actionQueue;
        /// <summary>
        /// Supplies the command and arguments for a restart; in this file it goes only to
        /// WindowsPowerManagement.
        /// </summary>
        internal static Func<(string Command, string Arguments)> getRestartCommandLineFn;

        /// <summary>
        /// Reads the static logManager, so a NullReferenceException is thrown if it has not been
        /// set yet.
        /// </summary>
        public HostedService()
        {
            logger = logManager.GetLogger("Main");
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            string defaultDirectory = options.GetOption("-defaultdirectory");
            ManagedFileSystem fileSystem = null;
            bool enableUnixFileSystem = false;

            if (environmentInfo.OperatingSystem == OperatingSystem.Windows)
            {
                fileSystem = new WindowsFileSystem(logManager.GetLogger("FileSystem"), environmentInfo, defaultDirectory, appPaths.TempDirectory, null);
            }

            if (environmentInfo.OperatingSystem == OperatingSystem.Osx)
            {
                fileSystem = new CyvaVio.MacOS.MacOSFileSystem(logManager.GetLogger("FileSystem"), environmentInfo, defaultDirectory, appPaths.TempDirectory, null);
            }

            if (environmentInfo.OperatingSystem == OperatingSystem.Linux)
            {
                fileSystem = new CyvaVio.Linux.LinuxFileSystem(logManager.GetLogger("FileSystem"), environmentInfo, defaultDirectory, appPaths.TempDirectory, null);
            }

            // Fallback for any OS other than Windows, macOS or Linux; enableUnixFileSystem is
            // never set true in this method, so the fallback always receives false.
            fileSystem ??= new ManagedFileSystem(logManager.GetLogger("FileSystem"), environmentInfo, defaultDirectory, appPaths.TempDirectory, enableUnixFileSystem, null);

            IPowerManagement powerManagement = null;
            INetworkManager networkManager = null;
            ISystemEvents systemEvents = null;

            try
            {
                // Makes legacy code-page encodings available through Encoding.GetEncoding; a
                // failure is only logged and startup continues.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            }
            catch (Exception ex)
            {
                logger.ErrorException("Erorr registering CodePagesEncodingProvider", ex);
            }

            if (environmentInfo.OperatingSystem == OperatingSystem.Windows)
            {
                networkManager = new WindowsNetworkManager(logManager.GetLogger("NetworkManager"), environmentInfo);

                // True for a process without a user session or when -service is given; it is the
                // last argument of the WindowsPowerManagement constructor.
                bool preventSystemAwake = !Environment.UserInteractive || options.ContainsOption("-service");
                powerManagement = new WindowsPowerManagement(logManager.GetLogger("WindowsPowerManagement"), fileSystem, getRestartCommandLineFn, actionQueue, preventSystemAwake);
                systemEvents = new WindowsSystemEvents(logManager.GetLogger("SystemEvents"), networkManager);
            }
            else if (environmentInfo.OperatingSystem == OperatingSystem.Osx)
            {
                powerManagement = new CyvaVio.MacOS.MacOSPowerManagement(logManager.GetLogger("MacOSPowerManagement"), actionQueue);
            }
            else if (environmentInfo.OperatingSystem == OperatingSystem.Linux)
            {
                powerManagement = new CyvaVio.Linux.LinuxPowerManagement(logManager.GetLogger("LinuxPowerManagement"), actionQueue);
            }

            // Only Windows assigns a network manager and system events above, so every other OS
            // gets these portable versions; NullPowerManagement is used only for an OS outside the
            // three handled.
            networkManager ??= new NetworkManager(logManager.GetLogger("NetworkManager"), environmentInfo);

            powerManagement ??= new NullPowerManagement();

            systemEvents ??= new SystemEvents(logManager.GetLogger("SystemEvents"));

            // Installs a plain SynchronizationContext on the calling thread before the host is
            // built, so code running on this thread afterwards sees a non-null
            // SynchronizationContext.Current.
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());

            appHost = new CoreAppHost(
                appPaths,
                logManager,
                options,
                fileSystem,
                powerManagement,
                ApplicationUpdater.GetUpdatePackageFileName(environmentInfo, options),
                environmentInfo,
                systemEvents,
                networkManager);

            appHost.LogEnvironmentInfo(logger, appPaths);

            PlatformErrorModeHelper.CheckSetErrorMode(environmentInfo);

            // The lambdas below capture this local rather than the field because StopAsync sets
            // appHost to null; the closures keep resolving HttpClient on this instance.
            var closureAppHost = appHost;

            // True for an interactive session on any OS other than Windows or macOS, such as an
            // interactive Linux run, which rules out the tray icon.
            static bool HasIncorrectEnvironment()
                => Environment.UserInteractive
                    && environmentInfo.OperatingSystem is not OperatingSystem.Windows and not OperatingSystem.Osx;

            // All four conditions must hold: an interactive session, no -nointerface, no -service,
            // and Windows or macOS; otherwise trayIcon stays null and StopAsync skips its
            // disposal.
            bool canTray = Environment.UserInteractive
                    && !options.ContainsOption("-nointerface")
                    && !options.ContainsOption("-service")
                    && !HasIncorrectEnvironment();

            trayIcon = canTray
                ? new TrayApp(logger, appPaths, () => closureAppHost.HttpClient, appHost, appHost.ServerConfigurationManager.Configuration.UICulture, environmentInfo)
                : null;

            // Runs before Init, so the PID file is written even if Init then throws.
            WritePidFileIfNeeded(fileSystem, logger, options);

            try
            {
                // Init failures are logged and rethrown out of StartAsync, so encoder setup,
                // startup tasks and event subscription never run.
                appHost.Init();
            }
            catch (Exception ex)
            {
                logger.ErrorException("Error in appHost.Init", ex);
                throw;
            }

            VcRuntimeInstaller.CheckVcRuntimeInstallation(environmentInfo, appHost, logger);

            // Encoders are registered after Init, using the host's ImageProcessor and
            // LocalizationManager, and before RunStartupTasks.
            ImageEncoderHelper.AddImageEncoders(logger, appHost.ImageProcessor, logManager, fileSystem, options, () => closureAppHost.HttpClient, appPaths, environmentInfo, appHost.LocalizationManager);

            try
            {
                appHost.RunStartupTasks();
            }
            catch (Exception ex)
            {
                logger.ErrorException("Error in appHost.RunStartupTasks", ex);
                throw;
            }

            // A true result means -writeopenapi was given, whether or not writing succeeded; the
            // method then queues disposal through StopAsync, asks Program to shut down and returns
            // without subscribing to the host's events.
            if (CheckWriteOpenApiDoc(fileSystem, logger, options))
            {
                StopAsync(cancellationToken);
                Program.Shutdown(CancellationToken.None);
                return Task.CompletedTask;
            }

            // Reached only on a normal start; from here the host's own shutdown or restart
            // requests are forwarded to Program.
            appHost.ShutdownRequested += AppHost_ShutdownRequested;
            appHost.RestartRequested += AppHost_RestartRequested;

            return Task.CompletedTask;
        }

        /// <summary>
        /// Writes the current process ID, formatted with the invariant culture, to the -pidfile
        /// path. A missing or empty option does nothing. A failure to create the parent directory
        /// is swallowed so the write is still attempted, and a write failure is logged rather than
        /// thrown, so startup never stops here.
        /// </summary>
        private static void WritePidFileIfNeeded(IFileSystem fileSystem, ILogger logger, StartupOptions options)
        {
            string path = options.GetOption("-pidfile");
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            logger.Info("PID file: {0}", path);
            try
            {
                fileSystem.CreateDirectory(fileSystem.GetDirectoryName(path));
            }
            catch
            {
            }

            try
            {
                fileSystem.WriteAllText(path, Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception e)
            {
                logger.ErrorException("Error writing pid file: {0}", e, path);
            }
        }

        /// <summary>
        /// Writes openapi_v2.json and openapi_v3.json into the -writeopenapi folder from the HTTP
        /// server's route map. Returns false only when the option is absent. Once it is present the
        /// result is true even if generation fails, because the catch logs every exception and
        /// control falls through to the return.
        /// </summary>
        private bool CheckWriteOpenApiDoc(IFileSystem fileSystem, ILogger logger, StartupOptions options)
        {
            var targetFolder = options.GetOption("-writeopenapi");
            if (string.IsNullOrEmpty(targetFolder))
            {
                return false;
            }

            logManager.AddConsoleOutput();
            logger.Info("WriteOpenApi request. Target folder: {0}", targetFolder);
            try
            {
                fileSystem.CreateDirectory(targetFolder);
                var pathV2 = Path.Combine(targetFolder, "openapi_v2.json");
                var pathV3 = Path.Combine(targetFolder, "openapi_v3.json");

                // Old files are deleted first, so a run that fails partway does not leave an
                // earlier document under the same name.
                if (fileSystem.FileExists(pathV2))
                {
                    fileSystem.DeleteFile(pathV2);
                }

                if (fileSystem.FileExists(pathV3))
                {
                    fileSystem.DeleteFile(pathV3);
                }

                List<string> xmlFiles = new() { "Emby.Naming.xml", "Emby.Web.GenericEdit.xml", "MediaBrowser.Common.xml", "MediaBrowser.Controller.xml", "MediaBrowser.Model.xml", "Emby.Media.Model.xml" };
                // Documentation XML files are looked up beside the entry assembly, or beside the
                // process executable when there is none. Names that don't exist are dropped by the
                // File.Exists filter, so the list may end up empty. An empty entryPath leaves the
                // names relative to the current directory.
                string entryPath = Assembly.GetEntryAssembly()?.Location ?? Environment.ProcessPath;
                if (!string.IsNullOrEmpty(entryPath))
                {
                    entryPath = Path.GetDirectoryName(entryPath);
                }

                xmlFiles = xmlFiles.Select(e => Path.Combine(entryPath ?? string.Empty, e)).Where(File.Exists).ToList();

                // The direct cast throws InvalidCastException if IHttpServer resolves to another
                // implementation; that lands in the catch below and is only logged.
                HttpListenerHost listener = (HttpListenerHost)appHost.Resolve<IHttpServer>();
                var host = new Uri("http://mediaserver.example");
                RestPathMap map = listener.ServiceController.RestPathMap;

                OpenApiDocument openApiDoc = ApiDocumentBuilder.CreateDocument(host, map, false, appHost, false, xmlFiles);

                foreach (var server in openApiDoc.Servers)
                {
                    server.Description = null;
                }

                // Local references stay as $ref entries while external ones are inlined.
                OpenApiJsonWriterSettings settings = new OpenApiJsonWriterSettings
                {
                    InlineLocalReferences = false,
                    InlineExternalReferences = true
                };

                // Both versions are serialized from the same document, one after the other; an
                // exception while writing v2 skips v3. Each writer is flushed before its
                // StreamWriter is disposed.
                using (StreamWriter streamWriterV2 = new StreamWriter(pathV2))
                {
                    OpenApiJsonWriter jsonWriterV2 = new OpenApiJsonWriter(streamWriterV2, settings);
                    openApiDoc.SerializeAsV2(jsonWriterV2);
                    jsonWriterV2.Flush();
                    logger.Info("WriteOpenApi: Successfully saved openapi v2 file to {0}", pathV2);
                }

                using (StreamWriter streamWriterV3 = new StreamWriter(pathV3))
                {
                    OpenApiJsonWriter jsonWriterV3 = new OpenApiJsonWriter(streamWriterV3, settings);
                    openApiDoc.SerializeAsV3(jsonWriterV3);
                    jsonWriterV3.Flush();
                    logger.Info("WriteOpenApi: Successfully saved openapi v3 file to {0}", pathV3);
                }
            }
            catch (Exception e)
            {
                logger.ErrorException("Error in CheckWriteOpenApiDoc", e);
            }

            return true;
        }

        private void AppHost_RestartRequested(object sender, EventArgs e)
        {
            logger.Info("AppHost_RestartRequested");
            // Passes the startup options on to Program.Restart; restart and shutdown both use
            // CancellationToken.None, so nothing here can cancel them.
            Program.Restart(options, CancellationToken.None);
        }

        private void AppHost_ShutdownRequested(object sender, EventArgs e)
        {
            logger.Info("AppHost_ShutdownRequested");
            Program.Shutdown(CancellationToken.None);
        }

        /// <summary>
        /// Each field is copied to a local and cleared before its Dispose is queued, so a second
        /// call finds nulls and queues nothing again; the tray is queued before the host. The
        /// returned 100 ms delay ends in the Canceled state if the token fires first.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            var tempTrayIcon = trayIcon;
            trayIcon = null;
            if (tempTrayIcon is not null)
            {
                actionQueue.Enqueue(tempTrayIcon.Dispose);
            }

            CoreAppHost tempAppHost = appHost;
            appHost = null;

            if (tempAppHost is not null)
            {
                actionQueue.Enqueue(tempAppHost.Dispose);
            }

            return Task.Delay(100, cancellationToken);
        }
    }
}
