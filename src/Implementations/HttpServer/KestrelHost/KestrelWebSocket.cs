/*
 * Adapts a System.Net.WebSockets.WebSocket to the IWebSocket interface. StartReceive runs a loop
 * that joins the fragments of each message and hands every complete, non-empty message to
 * OnReceiveBytes. The two SendAsync overloads send binary or UTF-8 text frames. One
 * CancellationTokenSource is shared by the receive loop and by every send. TriggerCloseIfNeeded
 * cancels that source and raises Closed, and the _closeTriggered flag stops later calls from doing
 * it again. Dispose cancels the same source and then closes the socket if the close handshake is
 * still possible.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Common.Events;
using MediaBrowser.Model.Logging;

namespace CyvaVio.Implementations.HttpServer.KestrelHost
{
    /// <summary>
    /// Class KestrelWebSocket
    /// </summary>
    public sealed class KestrelWebSocket : CyvaVio.Implementations.Net.IWebSocket, IDisposable
    {
        /// <summary>
        /// cancellation token source
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// True when close has been triggered
        /// </summary>
        private bool _closeTriggered;

        /// <summary>
        /// Gets or sets the web socket.
        /// </summary>
        /// <value>The web socket.</value>
        private WebSocket WebSocket { get; set; }

        /// <inheritdoc/>
        public event EventHandler<EventArgs> Closed;

        /// <summary>
        /// Initializes a new instance of the <see cref="KestrelWebSocket"/> class.
        /// </summary>
        /// <param name="socket">The <see cref="WebSocket" />.</param>
        /// <param name="logger">The <see cref="ILogger" />.</param>
        /// <exception cref="ArgumentNullException">socket</exception>
        /// <exception cref="ArgumentNullException">logger</exception>
        public KestrelWebSocket(WebSocket socket, ILogger logger)
        {
            if (socket == null)
            {
                throw new ArgumentNullException(nameof(socket));
            }

            if (logger == null)
            {
                throw new ArgumentNullException(nameof(logger));
            }

            Logger = logger;
            WebSocket = socket;
        }

        /// <summary>
        /// Gets the logger.
        /// </summary>
        /// <value>The logger.</value>
        public ILogger Logger { get; private set; }

        /// <inheritdoc />
        public async Task StartReceive()
        {
            // A single 8192-byte buffer is reused for every ReceiveAsync call. A longer message
            // arrives over several reads with EndOfMessage false.
            var bytes = new byte[8192];
            var bytesMemory = new Memory<byte>(bytes);

            bool failed = false;
            MemoryStream stream = null;
            // The loop ends on cancellation, on a close frame from the peer, or on a failed read,
            // which the check at the end of the body handles.
            while (!_cancellationTokenSource.IsCancellationRequested && !WebSocket.CloseStatus.HasValue)
            {
                try
                {
                    var result = await WebSocket.ReceiveAsync(bytesMemory, _cancellationTokenSource.Token).ConfigureAwait(false);

                    // Example: a 20000-byte message arrives as reads of 8192, 8192 and 3616 bytes.
                    // The first two reads go into the stream; the last one is appended and the
                    // whole 20000 bytes are delivered.
                    if (result.EndOfMessage)
                    {
                        if (stream != null)
                        {
                            if (result.Count > 0)
                            {
                                stream.Write(bytes, 0, result.Count);
                            }

                            // ToArray copies the joined bytes, so the delivered memory does not
                            // depend on the stream or the shared buffer.
                            OnReceiveBytes(new ReadOnlyMemory<byte>(stream.ToArray()));
                            // Resetting the stream makes the next message start empty instead of
                            // being joined to this one.
                            stream = null;
                        }
                        else if (result.Count > 0)
                        {
                            // A message that fits in one read is passed as a slice of the shared
                            // buffer without a copy. The next ReceiveAsync overwrites it, so a
                            // handler that keeps the data must copy it first.
                            OnReceiveBytes(bytesMemory.Slice(0, result.Count));
                        }
                    }
                    else if (result.Count > 0)
                    {
                        // The stream is created only when a message spans more than one read, so
                        // single-read messages allocate nothing extra.
                        if (stream == null)
                        {
                            stream = new MemoryStream(81920);
                        }
                        stream.Write(bytes, 0, result.Count);
                    }
                }
                catch (WebSocketException ex)
                {
                    var code = ex.WebSocketErrorCode;
                    // A premature close by the peer is not logged, but like every other
                    // WebSocketException it still marks the loop as failed.
                    if (code != WebSocketError.ConnectionClosedPrematurely)
                    {
                        Logger.ErrorException("WebSocketException {0}", ex, code.ToString());
                    }

                    failed = true;
                }
                catch (OperationCanceledException)
                {
                    // Happens on shutdown
                    // Don't treat it as a failure
                    break;
                }
                catch (Exception ex)
                {
                    Logger.ErrorException("Error in ReceiveAsync", ex);
                    failed = true;
                }

                // A read that returns the peer's close frame sets CloseStatus, which ends the loop
                // here.
                if (failed || WebSocket.CloseStatus.HasValue)
                {
                    break;
                }
            }

            // Every exit path reaches this call, so Closed is raised once the loop ends, unless it
            // was already raised.
            TriggerCloseIfNeeded();
        }

        /// <inheritdoc/>
        public WebSocketState State
        {
            get
            {
                // Each framework state maps to the interface state of the same name; any other
                // value maps to None.
                switch (WebSocket.State)
                {
                    case System.Net.WebSockets.WebSocketState.Aborted:
                        return WebSocketState.Aborted;
                    case System.Net.WebSockets.WebSocketState.Closed:
                        return WebSocketState.Closed;
                    case System.Net.WebSockets.WebSocketState.CloseReceived:
                        return WebSocketState.CloseReceived;
                    case System.Net.WebSockets.WebSocketState.CloseSent:
                        return WebSocketState.CloseSent;
                    case System.Net.WebSockets.WebSocketState.Connecting:
                        return WebSocketState.Connecting;
                    case System.Net.WebSockets.WebSocketState.None:
                        return WebSocketState.None;
                    case System.Net.WebSockets.WebSocketState.Open:
                        return WebSocketState.Open;
                    default:
                        return WebSocketState.None;
                }
            }
        }

        /// <summary>
        /// cancel pending ReceiveAsync and its any Task.
        /// </summary>
        private void CancelToken()
        {
            try
            {
                // Cancel can throw if a registered callback throws. Swallowing that lets the close
                // and dispose paths continue.
                _cancellationTokenSource.Cancel();
            }
            catch
            {
                // ignore here
            }
        }

        private void TriggerCloseIfNeeded()
        {
            if (_closeTriggered)
            {
                return;
            }

            // The flag is set before cancelling and raising Closed, so later callers, including
            // ThrowIfClosed and the send paths, return early.
            _closeTriggered = true;
            CancelToken();

            EventHelper.FireEventIfNotNull(Closed, this, EventArgs.Empty, Logger);
        }

        private void ThrowIfClosed()
        {
            // A send after either a local close or the peer's close first raises Closed, then
            // fails with ConnectionClosedPrematurely.
            if (_closeTriggered || WebSocket.CloseStatus.HasValue)
            {
                TriggerCloseIfNeeded();
                throw new WebSocketException(WebSocketError.ConnectionClosedPrematurely);
            }
        }

        /// <inheritdoc />
        public async Task SendAsync(ReadOnlyMemory<byte> bytes, bool endOfMessage, CancellationToken cancellationToken)
        {
            ThrowIfClosed();
            var myToken = _cancellationTokenSource.Token;

            // A linked source is created only when the caller's token can actually be cancelled.
            // Otherwise the instance token alone is used. Either way, the send is aborted by a
            // caller cancel or by this instance's close.
            var linkedSource = cancellationToken.CanBeCanceled ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, myToken) : null;

            cancellationToken = linkedSource == null
                ? myToken
                : linkedSource.Token;

            try
            {
                await WebSocket.SendAsync(
                    bytes,
                    WebSocketMessageType.Binary,
                    endOfMessage,
                    cancellationToken).ConfigureAwait(false);
                return;
            }
            catch (OperationCanceledException)
            {
                // A cancellation raises Closed only if the socket already has a close status. A
                // plain caller cancel is rethrown and leaves the connection open.
                if (WebSocket.CloseStatus.HasValue)
                {
                    TriggerCloseIfNeeded();
                }

                throw;
            }
            catch (Exception ex)
            {
                Logger.ErrorException("Error sending websocket message", ex);

                // Failures are logged and always rethrown. Closed is raised only when the peer has
                // closed.
                if (WebSocket.CloseStatus.HasValue)
                {
                    TriggerCloseIfNeeded();
                }

                throw;
            }
            finally
            {
                // The linked source is disposed after the send has finished, whether it succeeded
                // or failed.
                linkedSource?.Dispose();
            }
        }

        /// <inheritdoc />
        public async Task SendAsync(ReadOnlyMemory<char> text, bool endOfMessage, CancellationToken cancellationToken)
        {
            ThrowIfClosed();

            var myToken = _cancellationTokenSource.Token;
            var linkedSource = cancellationToken.CanBeCanceled ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, myToken) : null;

            cancellationToken = linkedSource == null
                ? myToken
                : linkedSource.Token;

            try
            {
                var encoding = System.Text.Encoding.UTF8;
                // The buffer is sized for the worst case: 10 chars give GetMaxByteCount of 33.
                // GetBytes returns the real length, for example 10 for ASCII text, and only that
                // many bytes are sent.
                var sendBuffer = new byte[encoding.GetMaxByteCount(text.Length)];
                var sendLength = encoding.GetBytes(text.Span, sendBuffer);

                await WebSocket.SendAsync(
                    new ReadOnlyMemory<byte>(sendBuffer, 0, sendLength),
                    WebSocketMessageType.Text,
                    endOfMessage,
                    cancellationToken).ConfigureAwait(false);
                return;
            }
            catch (OperationCanceledException)
            {
                if (WebSocket.CloseStatus.HasValue)
                {
                    TriggerCloseIfNeeded();
                }

                throw;
            }
            catch (Exception ex)
            {
                Logger.ErrorException("Error sending websocket message", ex);

                if (WebSocket.CloseStatus.HasValue)
                {
                    TriggerCloseIfNeeded();
                }

                throw;
            }
            finally
            {
                linkedSource?.Dispose();
            }
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            // No finalizer is shown, and Dispose(false) does nothing, so all cleanup happens
            // through this call.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes of the <see cref="KestrelWebSocket" /> instance.
        /// </summary>
        /// <param name="dispose"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        private void Dispose(bool dispose)
        {
            if (dispose)
            {
                // Cancelling first ends a pending receive, so the loop exits and raises Closed.
                CancelToken();

                // The cancel aborts a pending receive, and a closed or aborted socket can't close.
                if (WebSocket.State == System.Net.WebSockets.WebSocketState.Open || WebSocket.State == System.Net.WebSockets.WebSocketState.CloseReceived)
                {
                    // The wait blocks until the close handshake completes. It uses
                    // CancellationToken.None because the instance token has just been cancelled.
                    WebSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closed by server", System.Threading.CancellationToken.None).Wait();
                }
            }
        }

        /// <summary>
        /// Called from the receive loop with each complete, non-empty message. If it is null when a
        /// message arrives, the invoke throws; the general catch logs this and the receive loop
        /// ends.
        /// </summary>
        public Action<ReadOnlyMemory<byte>> OnReceiveBytes { get; set; }
        public Action<string> OnReceive { get; set; }
    }
}
