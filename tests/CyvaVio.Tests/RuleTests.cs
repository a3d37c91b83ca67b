/*
 * Checks the rules start-up and shutdown rest on, in process and one piece at a time: option
 * parsing, the action queue, log severity filtering, the operating system option and the default
 * settings file. Tests that write files use a fresh folder from TestAppHost.NewFolder, so no test
 * sees another's logs or config.
 */
using System;
using System.IO;
using System.Threading;
using CyvaVio.Implementations;
using CyvaVio.Implementations.AppBase;
using CyvaVio.Implementations.Logging;
using CyvaVio.Support;
using MediaBrowser.Model.Logging;
using Xunit;

namespace CyvaVio.Tests
{
    /// <summary>
    /// The rules that starting and stopping rest on.
    /// </summary>
    public sealed class RuleTests
    {
        [Fact]
        public void StartupOptionsTakeTheNextArgumentIgnoringCase()
        {
            // The first element is the dll name, as in the real argument list; option names match
            // whatever their case.
            var options = new StartupOptions(new[] { "CyvaVio.dll", "-ProgramData", "/data", "-nointerface" });

            Assert.Equal("/data", options.GetOption("-programdata"));
            // "-nointerface" is the last argument, so it has no value even though ContainsOption
            // finds it.
            Assert.Null(options.GetOption("-nointerface"));
            Assert.Null(options.GetOption("-pidfile"));
            Assert.True(options.ContainsOption("-NoInterface"));
            Assert.False(options.ContainsOption("-service"));
        }

        [Fact]
        public void ActionQueueLogsAThrowingActionAndRunsTheRest()
        {
            var folder = TestAppHost.NewFolder();
            using var logManager = new SimpleLogManager(folder, "cyvavio");
            // Wait blocks until the logger is reloaded at Debug, so everything the queue logs
            // lands in folder/cyvavio.txt.
            logManager.ReloadLogger(LogSeverity.Debug, CancellationToken.None).Wait();
            var queue = new ActionQueue();
            // The wait is taken while the queue is empty, so it must complete on the first
            // Enqueue.
            var waiting = queue.WaitForAction();
            var ran = 0;

            Assert.False(waiting.IsCompleted);
            queue.Enqueue(() => throw new InvalidOperationException("action failed"));
            queue.Enqueue(() => ran++);
            Assert.True(waiting.Wait(1000));
            // Once actions are queued, a fresh wait completes at once.
            Assert.True(queue.WaitForAction().IsCompleted);
            // Runs both actions in order; the first throws, is logged, and the second still runs.
            ActionQueue.ExecuteQueuedActions(queue, logManager.GetLogger("Main"));

            Assert.Equal(1, ran);
            // After the queue is drained a new wait is pending again.
            Assert.False(queue.WaitForAction().IsCompleted);
            Assert.Contains("action failed", File.ReadAllText(Path.Combine(folder, "cyvavio.txt")));
        }

        [Fact]
        public void LogManagerWritesOnlyFromTheChosenSeverity()
        {
            var folder = Path.Combine(TestAppHost.NewFolder(), "logs");
            // The file is read only once the log manager has been disposed.
            using (var logManager = new SimpleLogManager(folder, "cyvavio"))
            {
                logManager.ReloadLogger(LogSeverity.Warn, CancellationToken.None).Wait();
                var logger = logManager.GetLogger("Test");
                logger.Info("hidden info");
                logger.Warn("shown {0}", 42);
                logger.ErrorException("failed", new InvalidOperationException("inner text"));
            }

            var log = File.ReadAllText(Path.Combine(folder, "cyvavio.txt"));
            Assert.DoesNotContain("hidden info", log);
            // Lines read "severity name: message", with arguments filled in, so "shown {0}" with
            // 42 becomes "shown 42"; Info is below Warn and is left out.
            Assert.Contains("Warn Test: shown 42", log);
            // The exception follows its message on the next line, as type and message.
            Assert.Contains("Error Test: failed" + Environment.NewLine + "System.InvalidOperationException: inner text", log);
        }

        [Fact]
        public void OsFreeBsdOptionGivesBsd()
        {
            var environmentInfo = EnvironmentInfoProvider.GetEnvironmentInfo(new StartupOptions(new[] { "-os", "FreeBSD" }));

            Assert.Equal(MediaBrowser.Model.System.OperatingSystem.Bsd, environmentInfo.OperatingSystem);
        }

        [Fact]
        public void MissingSettingsFileIsWrittenWithTheDefaults()
        {
            // A new empty folder holds no system.xml yet.
            var paths = new ServerApplicationPaths(TestAppHost.NewFolder(), AppContext.BaseDirectory);

            // The first manager is made only to write the missing file; the second reads that file
            // back.
            new ServerConfigurationManager(paths);
            var configuration = new ServerConfigurationManager(paths).Configuration;

            Assert.True(File.Exists(Path.Combine(paths.ConfigurationDirectoryPath, "system.xml")));
            Assert.Equal(8096, configuration.HttpServerPortNumber);
            Assert.Equal("en-US", configuration.UICulture);
        }
    }
}
