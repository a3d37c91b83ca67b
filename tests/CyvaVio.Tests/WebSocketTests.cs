/*
 * Starts an in-process app host and checks its /socket endpoint. A first connection is closed with
 * a normal handshake; a second sends "hello", waits until the log shows the 5-byte message, then
 * leaves a receive pending while the host is disposed. The test expects disposal to end that
 * receive within 5 seconds and no connection to be logged as closed without a handshake.
 */
using System;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Xunit;

namespace CyvaVio.Tests
{
    public sealed class WebSocketTests
    {
        [Fact]
        public void MessagesAreLoggedAndDisposingTheAppHostEndsTheConnection()
        {
            // No using here, because the host is disposed partway through the test.
            var host = new TestAppHost();
            host.Start();
            using (var closing = new ClientWebSocket())
            {
                closing.ConnectAsync(new Uri($"ws://localhost:{host.Port}/socket"), CancellationToken.None).Wait();
                Assert.True(closing.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).Wait(5000));
                Assert.Equal(WebSocketCloseStatus.NormalClosure, closing.CloseStatus);
            }

            using var client = new ClientWebSocket();
            client.ConnectAsync(new Uri($"ws://localhost:{host.Port}/socket"), CancellationToken.None).Wait();
            client.SendAsync(Encoding.UTF8.GetBytes("hello"), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            // Polls the log up to 50 times, 100 ms apart, about 5 seconds, since the message is
            // handled on the server's own time.
            for (var i = 0; i < 50 && !TestAppHost.ReadLog(host.DataPath).Contains("Web socket message of 5 bytes"); i++)
            {
                Thread.Sleep(100);
            }

            // The receive stays pending, so only disposing the host can complete it.
            var receive = client.ReceiveAsync(new byte[16], CancellationToken.None);
            var stopwatch = Stopwatch.StartNew();
            host.Dispose();

            var log = TestAppHost.ReadLog(host.DataPath);
            Assert.Contains("Web socket message of 5 bytes", log);
            Assert.DoesNotContain("Web socket closed without handshake", log);
            Assert.True(SpinWait.SpinUntil(() => receive.IsCompleted, 5000));
            // Disposal and the end of the connection together must take less than 5 seconds.
            Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(5));
            Assert.NotEqual(WebSocketState.Open, client.State);
        }
    }
}
