/*
 * Builds an OpenAPI document from the routes a test host registers during Init, writes it as
 * version 3 JSON, and searches the text for the title and routes.
 */
using System;
using System.IO;
using System.Linq;
using CyvaVio.Implementations.HttpServer;
using CyvaVio.Implementations.Services.OpenApi;
using MediaBrowser.Controller.Net;
using Microsoft.OpenApi.Writers;
using Xunit;

namespace CyvaVio.Tests
{
    public sealed class OpenApiTests
    {
        [Fact]
        public void DocumentHoldsTheAppHostRoutes()
        {
            using var host = new TestAppHost();
            host.AppHost.Init();
            var map = ((HttpListenerHost)host.AppHost.Resolve<IHttpServer>()).ServiceController.RestPathMap;

            // Both flags are false and no XML files are given; the builder's output does not
            // depend on them.
            var document = ApiDocumentBuilder.CreateDocument(new Uri("http://mediaserver.example"), map, false, host.AppHost, false, Enumerable.Empty<string>());
            var text = new StringWriter();
            document.SerializeAsV3(new OpenApiJsonWriter(text));

            Assert.Contains("\"title\": \"CyvaVio\"", text.ToString());
            // Removing carriage returns makes the match independent of line endings; the verb
            // "POST" becomes the lower-case "post" operation key.
            Assert.Contains("\"/System/Restart\": {\n      \"post\"", text.ToString().Replace("\r", string.Empty));
            Assert.Contains("\"/System/Shutdown\": {\n      \"post\"", text.ToString().Replace("\r", string.Empty));
        }
    }
}
