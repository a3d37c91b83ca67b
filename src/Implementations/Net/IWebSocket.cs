using System;

namespace CyvaVio.Implementations.Net
{
    public interface IWebSocket : IDisposable
    {
        event EventHandler<EventArgs> Closed;

        /// <summary>
        /// Called with each whole message that the client sends.
        /// </summary>
        Action<ReadOnlyMemory<byte>> OnReceiveBytes { get; set; }
    }
}
