/*
 * Checks which image encoders AddImageEncoders installs on a test host, by type name and order,
 * with and without the skip options.
 */
using System.Linq;
using CyvaVio.Implementations;
using Emby.Drawing;
using Xunit;

namespace CyvaVio.Tests
{
    public sealed class ImageEncoderTests
    {
        /// <summary>
        /// Runs encoder setup with the given command-line arguments and returns the processor's
        /// encoder type names in order.
        /// </summary>
        private static string[] AddEncoders(TestAppHost host, params string[] args)
        {
            ImageEncoderHelper.AddImageEncoders(host.LogManager.GetLogger("Main"), host.AppHost.ImageProcessor, host.LogManager, null, new StartupOptions(args), () => host.AppHost.HttpClient, host.Paths, null, host.AppHost.LocalizationManager);
            return ((ImageProcessor)host.AppHost.ImageProcessor).ImageEncoders.Select(e => e.GetType().Name).ToArray();
        }

        [Fact]
        public void SkiaThenLibVipsOrTheNullEncoderWhenBothAreSkipped()
        {
            using var host = new TestAppHost();
            host.AppHost.Init();

            Assert.Equal(new[] { "SkiaEncoder", "LibVipsImageProcessor" }, AddEncoders(host));
            // The second call must leave only the null encoder, so setup is expected to replace
            // the earlier list rather than add to it.
            Assert.Equal(new[] { "NullImageEncoder" }, AddEncoders(host, "-noskia", "-novips"));
        }
    }
}
