/*
 * Checks that the host's HTTP client downloads into the temp folder, and how the update package
 * name and self-update are decided from startup options.
 */
using System.IO;
using System.Net;
using System.Text;
using CyvaVio.Implementations;
using CyvaVio.Support;
using MediaBrowser.Common.Net;
using Xunit;

namespace CyvaVio.Tests
{
    public sealed class PlatformTests
    {
        [Fact]
        public void GetTempFileDownloadsIntoTheTempFolder()
        {
            using var host = new TestAppHost();
            var url = $"http://localhost:{TestAppHost.FreePort()}/";
            using var server = new HttpListener();
            server.Prefixes.Add(url);
            server.Start();
            // Serves one request with the body "installer", then closes the response so the
            // download ends.
            server.GetContextAsync().ContinueWith(t =>
            {
                t.Result.Response.OutputStream.Write(Encoding.UTF8.GetBytes("installer"));
                t.Result.Response.Close();
            });

            var path = host.AppHost.HttpClient.GetTempFile(new HttpRequestOptions { Url = url }).Result;

            // The file lands directly in the configured temp directory, not in a subfolder.
            Assert.Equal(host.Paths.TempDirectory, Path.GetDirectoryName(path));
            Assert.Equal("installer", File.ReadAllText(path));
        }

        [Fact]
        public void UpdatePackageNameTakesTheOptionAndSelfUpdateIsWindowsOnly()
        {
            var options = new StartupOptions(new[] { "-updatepackage", "custom.zip" });
            var environmentInfo = EnvironmentInfoProvider.GetEnvironmentInfo(options);

            // The "-updatepackage" value is returned unchanged as the file name.
            Assert.Equal("custom.zip", ApplicationUpdater.GetUpdatePackageFileName(environmentInfo, options));
            // Without the option, the default name keeps its literal "{version}" placeholder.
            Assert.Equal("cyvavio-netcore_{version}.zip", ApplicationUpdater.GetUpdatePackageFileName(environmentInfo, new StartupOptions(new string[0])));
            Assert.False(ApplicationUpdater.CanSelfUpdate(environmentInfo, options));
        }
    }
}
