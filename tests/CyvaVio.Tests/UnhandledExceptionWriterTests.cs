/*
 * Hands a caught exception to UnhandledExceptionWriter and expects two records of it: a single
 * unhandled_*.txt file in the log folder, holding the message and the test method from the stack
 * trace, and an UnhandledException entry in the main log. The host is only built for its paths and
 * logging, never started.
 */
using System;
using System.IO;
using CyvaVio.Implementations.Logging;
using Xunit;

namespace CyvaVio.Tests
{
    public sealed class UnhandledExceptionWriterTests
    {
        [Fact]
        public void LogWritesTheExceptionToTheLogAndItsOwnFile()
        {
            using var host = new TestAppHost();
            Exception exception;
            // The exception is really thrown so its stack trace names this test method.
            try
            {
                throw new InvalidOperationException("crash for the test");
            }
            catch (InvalidOperationException ex)
            {
                exception = ex;
            }

            new UnhandledExceptionWriter(host.Paths, host.LogManager.GetLogger("GlobalExceptionHandler"), host.LogManager).Log(exception);

            // Assert.Single fails on no file as well as on more than one.
            var file = Assert.Single(Directory.GetFiles(host.Paths.LogDirectoryPath, "unhandled_*.txt"));
            Assert.Contains("crash for the test", File.ReadAllText(file));
            Assert.Contains(nameof(LogWritesTheExceptionToTheLogAndItsOwnFile), File.ReadAllText(file));
            Assert.Contains("UnhandledException", TestAppHost.ReadLog(host.DataPath));
        }
    }
}
