/*
 * Runs the built program as a separate dotnet process over a fresh data folder and free port, then
 * checks start-up, the pid file, the single-instance exit, shutdown on SIGTERM and both kinds of
 * restart. Each test writes the config first, calls Start, waits in WaitForHttp until the port
 * answers, and only then acts on the process. All tests share one static HttpClient. Start finds
 * the program's dll from the test's own output folder, so the tests expect the program to be built
 * in the same configuration.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using Xunit;

namespace CyvaVio.Tests
{
    /// <summary>
    /// The built program run as a process, as a user starts it.
    /// </summary>
    public sealed class ProgramTests
    {
        private static readonly HttpClient Client = new HttpClient();

        private static Process Start(string dataPath, params string[] args)
        {
            // Standard output is redirected so tests can read what the program prints to the
            // console, and redirection requires UseShellExecute to be false.
            var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            var root = AppContext.BaseDirectory;
            // Walks up one folder at a time from the test output folder until it reaches the
            // folder that holds src/CyvaVio.csproj.
            while (!File.Exists(Path.Combine(root, "src", "CyvaVio.csproj")))
            {
                // BaseDirectory ends with a separator, and GetDirectoryName of
                // "/repo/tests/bin/Debug/net10.0/" would only drop the empty last part, so the
                // trim is what makes each step move up a level.
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }

            // Uses the name of the folder above the test output folder, such as Debug, so the
            // program dll is taken from the same build configuration as the tests.
            var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            startInfo.ArgumentList.Add(Path.Combine(root, "src", "bin", configuration, "net10.0", "CyvaVio.dll"));
            // Every run gets the test's own data folder, so runs do not share config, logs or pid
            // files.
            startInfo.ArgumentList.Add("-programdata");
            startInfo.ArgumentList.Add(dataPath);
            foreach (var arg in args)
            {
                startInfo.ArgumentList.Add(arg);
            }

            return Process.Start(startInfo);
        }

        private static void WaitForHttp(int port)
        {
            // 300 tries with a 100 ms pause between them gives the program about 30 seconds to
            // start listening.
            for (var i = 0; i < 300; i++)
            {
                try
                {
                    // Any HTTP response, whatever its status, counts as up; only a failed request,
                    // wrapped by Wait in an AggregateException, leads to another try.
                    Client.GetAsync($"http://localhost:{port}/").Wait();
                    return;
                }
                catch (AggregateException)
                {
                    Thread.Sleep(100);
                }
            }

            throw new TimeoutException("The program didn't answer HTTP");
        }

        [Fact]
        public void StartsWritesPidFileKeepsOneInstanceAndStopsOnSigterm()
        {
            var dataPath = TestAppHost.NewFolder();
            var port = TestAppHost.FreePort();
            TestAppHost.WriteConfig(dataPath, port);
            // The run subfolder is not created here, so reading the pid file also checks that the
            // program creates it.
            var pidFile = Path.Combine(dataPath, "run", "cyvavio.pid");

            using var first = Start(dataPath, "-pidfile", pidFile);
            WaitForHttp(port);
            // The file must hold the process id and nothing else.
            Assert.Equal(first.Id.ToString(), File.ReadAllText(pidFile));

            // The second instance gets a different data folder and no config, yet the test still
            // expects it to be refused because the first is running.
            using (var second = Start(TestAppHost.NewFolder()))
            {
                // ReadToEnd returns only when the process closes its output, so this also waits
                // for the second instance to finish printing.
                Assert.Contains("Exiting because another instance is already running.", second.StandardOutput.ReadToEnd());
                Assert.True(second.WaitForExit(15000));
                Assert.Equal(0, second.ExitCode);
            }

            // Sends SIGTERM; the test expects a clean exit with code 0 and the shutdown lines in
            // the log.
            Process.Start("kill", "-TERM " + first.Id).WaitForExit();
            Assert.True(first.WaitForExit(15000));
            Assert.Equal(0, first.ExitCode);
            var log = TestAppHost.ReadLog(dataPath);
            Assert.Contains("Application path:", log);
            Assert.Contains("Program data path: " + dataPath, log);
            Assert.Contains("Shutdown complete", log);
        }

        [Fact]
        public void RestartWithRestartExitCodeExitsWithThatCode()
        {
            var dataPath = TestAppHost.NewFolder();
            var port = TestAppHost.FreePort();
            TestAppHost.WriteConfig(dataPath, port);

            using var process = Start(dataPath, "-skipsingleinstance", "true", "-restartexitcode", "3");
            // Output is drained in the background so a full pipe cannot block the program while it
            // writes to the console.
            process.StandardOutput.ReadToEndAsync();
            WaitForHttp(port);
            var response = Client.PostAsync($"http://localhost:{port}/System/Restart", null).Result;

            // Restart answers 204 before the program stops.
            Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
            Assert.True(process.WaitForExit(15000));
            Assert.Equal(3, process.ExitCode);
        }

        [Fact]
        public void RestartStartsTheProgramAgainWithArgumentsThatHoldASpace()
        {
            // The space in the data path checks that the arguments survive when the program starts
            // itself again.
            var dataPath = Path.Combine(TestAppHost.NewFolder(), "program data");
            var port = TestAppHost.FreePort();
            TestAppHost.WriteConfig(dataPath, port);
            var pidFile = Path.Combine(dataPath, "cyvavio.pid");

            using var process = Start(dataPath, "-pidfile", pidFile);
            process.StandardOutput.ReadToEndAsync();
            WaitForHttp(port);
            // Without -restartexitcode the program is expected to start a new process itself
            // rather than just exit.
            Client.PostAsync($"http://localhost:{port}/System/Restart", null).Wait();

            // The new process starts 60 s after the old one stopped, on the same folder and port.
            Assert.True(process.WaitForExit(90000));
            // The new process answers on the same port, and it rewrites the pid file with its own
            // id.
            WaitForHttp(port);
            using var restarted = Process.GetProcessById(int.Parse(File.ReadAllText(pidFile)));
            Assert.NotEqual(process.Id, restarted.Id);
            // Stops the restarted process so it does not outlive the test.
            Process.Start("kill", "-TERM " + restarted.Id).WaitForExit();
            Assert.True(restarted.WaitForExit(15000));
        }
    }
}
