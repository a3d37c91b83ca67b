/*
 * Builds a CoreAppHost in process, wired over a new temp data folder, a free port and a config
 * file written before the host exists, with logging at Debug into logs/cyvavio.txt. Tests create
 * it, call Start to run Init and the start-up tasks, and Dispose it when done. The static helpers
 * NewFolder, FreePort, WriteConfig and ReadLog are also used by tests that run the program as a
 * separate process. Parallel test runs are turned off for the whole assembly so only one app host
 * runs at a time.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CyvaVio.Implementations;
using CyvaVio.Implementations.Logging;
using CyvaVio.Linux;
using CyvaVio.Support;
using MediaBrowser.Model.Logging;
using Xunit;

// KestrelListener reaches the newest listener through a static field, so app hosts must not
// start side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyvaVio.Tests
{
    /// <summary>
    /// An app host joined as HostedService joins it, over a new program data folder and free ports.
    /// </summary>
    public sealed class TestAppHost : IDisposable
    {
        /// <summary>
        /// certificateXml is placed inside the config's root element; args are read as command-line
        /// options.
        /// </summary>
        public TestAppHost(string certificateXml = "", params string[] args)
        {
            DataPath = NewFolder();
            Port = FreePort();
            // The config must exist before the host is built so it listens on this port.
            WriteConfig(DataPath, Port, certificateXml);

            var options = new StartupOptions(args);
            var environmentInfo = EnvironmentInfoProvider.GetEnvironmentInfo(options);
            Paths = new ServerApplicationPaths(DataPath, AppContext.BaseDirectory);
            LogManager = new SimpleLogManager(Paths.LogDirectoryPath, "cyvavio");
            // Blocks until the logger is ready, so start-up messages are not lost.
            LogManager.ReloadLogger(LogSeverity.Debug, CancellationToken.None).Wait();
            var fileSystem = new LinuxFileSystem(LogManager.GetLogger("FileSystem"), environmentInfo, null, Paths.TempDirectory);
            AppHost = new CoreAppHost(Paths, LogManager, options, fileSystem, new NullPowerManagement(), null, environmentInfo, new SystemEvents(null), new CyvaVio.Implementations.Networking.NetworkManager(null, environmentInfo));
        }

        public string DataPath { get; }

        public int Port { get; }

        public ServerApplicationPaths Paths { get; }

        public SimpleLogManager LogManager { get; }

        public CoreAppHost AppHost { get; }

        public static string NewFolder()
        {
            // The "N" format gives 32 hex digits without dashes, so each call gets its own folder
            // under cyvavio-tests.
            var path = Path.Combine(Path.GetTempPath(), "cyvavio-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick an unused port; the listener is stopped again so the
            // host can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void WriteConfig(string dataPath, int port, string extraXml = "")
        {
            Directory.CreateDirectory(Path.Combine(dataPath, "config"));
            // Only the port and the extra XML are written; every other setting keeps its default.
            File.WriteAllText(Path.Combine(dataPath, "config", "system.xml"), $"<ServerConfiguration><HttpServerPortNumber>{port}</HttpServerPortNumber>{extraXml}</ServerConfiguration>");
        }

        public static string ReadLog(string dataPath)
        {
            // FileShare.ReadWrite lets the log be read while a running program still holds it open
            // for writing.
            using var stream = new FileStream(Path.Combine(dataPath, "logs", "cyvavio.txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(stream).ReadToEnd();
        }

        public void Start()
        {
            AppHost.Init();
            AppHost.RunStartupTasks();
        }

        public void Dispose()
        {
            // The app host goes first so its shutdown can still write to the log.
            AppHost.Dispose();
            LogManager.Dispose();
        }
    }
}
