/*
 * Builds and wires the server host. The constructor loads configuration and creates the HTTP
 * client; Init then creates the image processor, registers restart and shutdown routes on a
 * service controller and builds the Kestrel-based HTTP server around it; RunStartupTasks starts
 * listening. The calls must come in that order, since RunStartupTasks and Resolve<IHttpServer> use
 * the server that Init creates. The restart and shutdown routes take no action of their own; they
 * only raise RestartRequested and ShutdownRequested for subscribers. Dispose stops the server,
 * tells shutdown-aware power management and releases the HTTP client.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using CyvaVio.Implementations.AppBase;
using CyvaVio.Implementations.HttpServer;
using CyvaVio.Implementations.HttpServer.KestrelHost;
using CyvaVio.Implementations.Services;
using Emby.Drawing;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Events;
using MediaBrowser.Common.Net;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Drawing;
using MediaBrowser.Controller.Net;
using MediaBrowser.Model.Globalization;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Services;
using MediaBrowser.Model.System;

namespace CyvaVio.Implementations
{
    /// <summary>
    /// Joins the server's parts: configuration, image processor, routes and the HTTP server.
    /// </summary>
    public sealed class CoreAppHost : IServerApplicationHost, IDisposable
    {
        private readonly ILogManager _logManager;
        private readonly ILogger _logger;
        private readonly IFileSystem _fileSystem;
        private readonly IPowerManagement _powerManagement;
        private readonly IEnvironmentInfo _environmentInfo;
        private readonly INetworkManager _networkManager;
        /// <summary>
        /// Maps a requested type to the instance Resolve returns; filled by Init.
        /// </summary>
        private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();
        /// <summary>
        /// Null until Init runs; Dispose allows for that with the null-conditional call.
        /// </summary>
        private IHttpServer _httpServer;

        public CoreAppHost(
            ServerApplicationPaths appPaths,
            ILogManager logManager,
            StartupOptions options,
            IFileSystem fileSystem,
            IPowerManagement powerManagement,
            string releaseAssetFilename,
            IEnvironmentInfo environmentInfo,
            ISystemEvents systemEvents,
            INetworkManager networkManager)
        {
            _logManager = logManager;
            _logger = logManager.GetLogger("App");
            _fileSystem = fileSystem;
            _powerManagement = powerManagement;
            _environmentInfo = environmentInfo;
            _networkManager = networkManager;
            StartupOptions = options;
            // Configuration is read here, so a bad system.xml fails construction of the whole
            // host.
            ServerConfigurationManager = new ServerConfigurationManager(appPaths);
            HttpClient = new HttpClientManager(appPaths);
        }

        public event EventHandler<EventArgs> ShutdownRequested;

        public event EventHandler<EventArgs> RestartRequested;

        public StartupOptions StartupOptions { get; }

        public HttpClientManager HttpClient { get; }

        public IServerConfigurationManager ServerConfigurationManager { get; }

        public IImageProcessor ImageProcessor { get; private set; }

        public ILocalizationManager LocalizationManager { get; }

        public string Name => "CyvaVio";

        /// <summary>
        /// Read from this assembly's metadata, so it changes with the build, not with
        /// configuration.
        /// </summary>
        public Version ApplicationVersion => typeof(CoreAppHost).Assembly.GetName().Version;

        /// <summary>
        /// Writes one Info line each for version, operating system, runtime and architectures, and
        /// machine, then one per application path, so a severity threshold that filters out Info
        /// hides all of them.
        /// </summary>
        public void LogEnvironmentInfo(ILogger logger, IApplicationPaths appPaths)
        {
            logger.Info("CyvaVio {0}", ApplicationVersion);
            logger.Info("Operating system: {0} ({1}, {2})", _environmentInfo.OperatingSystem, _environmentInfo.OperatingSystemName, _environmentInfo.OperatingSystemVersion);
            logger.Info("Runtime: {0}; system architecture {1}, process architecture {2}", _environmentInfo.RuntimeVersion, _environmentInfo.SystemArchitecture, _environmentInfo.ProcessArchitecture);
            logger.Info("Machine: {0}; Windows service: {1}", _environmentInfo.MachineName, _environmentInfo.IsWindowsService);
            logger.Info("Program data path: {0}", appPaths.ProgramDataPath);
            logger.Info("Program system path: {0}", appPaths.ProgramSystemPath);
            logger.Info("Log directory path: {0}", appPaths.LogDirectoryPath);
            logger.Info("Configuration directory path: {0}", appPaths.ConfigurationDirectoryPath);
            logger.Info("Temp directory path: {0}", appPaths.TempDirectory);
        }

        public void Init()
        {
            // Replaces any earlier processor; its encoder list stays empty until SetImageEncoders
            // is called.
            ImageProcessor = new ImageProcessor(_logManager.GetLogger("ImageProcessor"));

            var serviceController = new ServiceController();
            // The event is read when the route runs, not when it is registered, so handlers
            // subscribed after Init still fire; with no subscribers, or with a handler that throws
            // and is logged, HttpListenerHost still answers 204 because nothing reaches it.
            serviceController.RegisterRestPath(new RestPath("/System/Restart", "POST", "Restarts the server", request => EventHelper.FireEventIfNotNull(RestartRequested, this, EventArgs.Empty, _logger)));
            serviceController.RegisterRestPath(new RestPath("/System/Shutdown", "POST", "Shuts down the server", request => EventHelper.FireEventIfNotNull(ShutdownRequested, this, EventArgs.Empty, _logger)));

            var httpLogger = _logManager.GetLogger("HttpServer");
            // The listener gets a factory that returns this same controller instance each time,
            // not a new controller.
            var listener = new KestrelListener(httpLogger, _logManager, () => serviceController, ServerConfigurationManager, _networkManager, _fileSystem, null, null, _environmentInfo);
            _httpServer = new HttpListenerHost(httpLogger, listener, serviceController);
            // Registering here is what lets Resolve<IHttpServer>() succeed.
            _services[typeof(IHttpServer)] = _httpServer;
        }

        public T Resolve<T>()
        {
            // An unregistered type, or any call before Init, throws KeyNotFoundException from the
            // dictionary indexer.
            return (T)_services[typeof(T)];
        }

        /// <summary>
        /// Starts the HTTP server: HTTP on HttpServerPortNumber, and HTTPS on HttpsPortNumber when
        /// CertificatePath names a PFX file.
        /// </summary>
        public void RunStartupTasks()
        {
            var config = ServerConfigurationManager.Configuration;
            // The plain HTTP prefix is always added; e.g. with HttpServerPortNumber 8080 and no
            // certificate path, exactly one prefix, port 8080, is started.
            var prefixes = new List<ListenerPrefixInfo> { new ListenerPrefixInfo { Port = config.HttpServerPortNumber } };

            // A path to a missing file or a wrong password makes the loader throw, and then
            // nothing is started, HTTP included, because StartServer is never reached.
            if (!string.IsNullOrEmpty(config.CertificatePath))
            {
                prefixes.Add(new ListenerPrefixInfo
                {
                    Port = config.HttpsPortNumber,
                    IsHttps = true,
                    Certificate = X509CertificateLoader.LoadPkcs12FromFile(config.CertificatePath, config.CertificatePassword)
                });
            }

            _httpServer.StartServer(prefixes);
        }

        public string GetLocalHostApiUrl()
        {
            // Always plain HTTP on the HTTP port, even when HTTPS is configured; e.g. port 8080
            // yields the http scheme, host localhost and port 8080.
            return "http://localhost:" + ServerConfigurationManager.Configuration.HttpServerPortNumber;
        }

        public void Dispose()
        {
            // The server goes first, closing its web sockets and listener, before power management
            // is told and the HTTP client is released.
            _httpServer?.Dispose();

            // Only power managers that also implement IShutdownAwarePowerManagement are told of
            // the shutdown; others are left alone.
            if (_powerManagement is IShutdownAwarePowerManagement shutdownAware)
            {
                shutdownAware.OnServerShutdown();
            }

            HttpClient.Dispose();
        }
    }
}
