/*
 * Starts a real test host and drives its HTTP server with HttpClient. The first test registers a
 * throwing route, then checks routing by path and verb, path sanitizing, the status codes, and
 * that errors and Kestrel start-up lines reach the log. The second writes a self-signed PFX,
 * points the configuration at it, and checks the HTTPS answer and its protocol version.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CyvaVio.Implementations.HttpServer;
using MediaBrowser.Controller.Net;
using MediaBrowser.Model.Services;
using Xunit;

namespace CyvaVio.Tests
{
    public sealed class HttpApiTests
    {
        [Fact]
        public void RoutesAnswerThroughTheAppHost()
        {
            using var host = new TestAppHost();
            host.Start();
            var shutdowns = 0;
            // Counts shutdown requests, so each shutdown POST is shown to raise the event once.
            host.AppHost.ShutdownRequested += (sender, e) => shutdowns++;
            ((HttpListenerHost)host.AppHost.Resolve<IHttpServer>()).ServiceController.RegisterRestPath(
                new RestPath("/Fail", "POST", "Fails", request => throw new InvalidOperationException("route failed")));
            using var client = new HttpClient { BaseAddress = new Uri(host.AppHost.GetLocalHostApiUrl()) };

            Assert.Equal(HttpStatusCode.NoContent, client.PostAsync("/System/Shutdown", null).Result.StatusCode);
            Assert.Equal(1, shutdowns);
            Assert.Equal(HttpStatusCode.NotFound, client.GetAsync("/nothing").Result.StatusCode);
            // The path exists but only for POST, so the verb lookup returns null and the request
            // gets 404, as an unknown path does.
            Assert.Equal(HttpStatusCode.NotFound, client.GetAsync("/System/Shutdown").Result.StatusCode);
            // Sanitizing turns "//system//shutdown/" into "/system/shutdown", and the map, which
            // ignores case, resolves that to the shutdown route.
            Assert.Equal(HttpStatusCode.NoContent, client.PostAsync(host.AppHost.GetLocalHostApiUrl() + "//system//shutdown/", null).Result.StatusCode);
            Assert.Equal(2, shutdowns);
            // A route that throws gives 500, and its message is expected in the log below.
            Assert.Equal(HttpStatusCode.InternalServerError, client.PostAsync("/Fail", null).Result.StatusCode);

            var log = TestAppHost.ReadLog(host.DataPath);
            Assert.Contains("route failed", log);
            // Kestrel's own start-up lines come through CustomLogger.
            Assert.Contains("Debug HttpServer: Hosting started", log);
        }

        [Fact]
        public void HttpsAnswersWithTheConfiguredCertificate()
        {
            var folder = TestAppHost.NewFolder();
            var pfxPath = Path.Combine(folder, "server.pfx");
            using (var key = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
                // Exported with the password the configuration passes, and valid from a day back
                // to a day ahead, so it is neither expired nor not yet valid.
                File.WriteAllBytes(pfxPath, certificate.Export(X509ContentType.Pfx, "secret"));
            }

            var httpsPort = TestAppHost.FreePort();
            using var host = new TestAppHost($"<HttpsPortNumber>{httpsPort}</HttpsPortNumber><CertificatePath>{pfxPath}</CertificatePath><CertificatePassword>secret</CertificatePassword>");
            host.Start();
            // The certificate is self-signed, so the client accepts any server certificate.
            using var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator };
            // Offered HTTP/2, the server keeps to HTTP/1.1 on Linux, as KestrelListener decides.
            using var client = new HttpClient(handler) { DefaultRequestVersion = HttpVersion.Version20 };

            var response = client.PostAsync($"https://localhost:{httpsPort}/System/Shutdown", null).Result;

            Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
            Assert.Equal(new Version(1, 1), response.Version);
        }
    }
}
