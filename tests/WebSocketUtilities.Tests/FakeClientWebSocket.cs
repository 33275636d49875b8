/*
 * Frames pass through an unbounded channel: Deliver and DeliverClose write them, and each
 * ReceiveAsync call reads one, waiting until a frame is written. ConnectAsync queues the subscribe
 * response before it returns, so the client's first receive finds it, and CloseAsync queues a
 * close frame that ends the receive still pending. Sent and RequestHeaders record what the client
 * wrote, for the tests to check.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;

namespace NationalInstruments.Skyline.WebSocketUtilities.Tests
{
    /// <summary>
    /// A socket whose frames the test hands in, a pending receive waiting for the next one. Like a
    /// server, it answers the connect with the subscribe response and the client's close with a
    /// close frame.
    /// </summary>
    public class FakeClientWebSocket : IClientWebSocket
    {
        // A frame without data is a close frame.
        private readonly Channel<(byte[] Data, bool EndOfMessage)> _frames =
            Channel.CreateUnbounded<(byte[] Data, bool EndOfMessage)>();
        private readonly ConnectResult _connectResult;
        private readonly string _subscribeResponse;

        public FakeClientWebSocket(ConnectResult connectResult, string subscribeResponse)
        {
            _connectResult = connectResult;
            _subscribeResponse = subscribeResponse;
        }

        public ClientWebSocketState State { get; private set; }

        public TimeSpan KeepAliveInterval { get; set; }

        public Uri Uri { get; private set; }

        public Dictionary<string, string> RequestHeaders { get; } = new Dictionary<string, string>();

        public ConcurrentQueue<string> Sent { get; } = new ConcurrentQueue<string>();

        public WebSocketCloseStatus? CloseStatus { get; private set; }

        public bool Disposed { get; private set; }

        public Task ConnectAsync(Uri uri, CancellationToken cancellationToken)
        {
            Uri = uri;
            // A throwing connect leaves State unset and queues nothing, so there is nothing for a
            // receive to read.
            if (_connectResult == ConnectResult.Throws)
            {
                throw new WebSocketException("Connection refused");
            }

            // StaysClosed still queues the subscribe response; only the Closed state sets it apart
            // from Opens.
            State = _connectResult == ConnectResult.Opens ? ClientWebSocketState.Open : ClientWebSocketState.Closed;
            Deliver(_subscribeResponse);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Hands in one message, in a frame for each part.
        /// </summary>
        public void Deliver(params string[] parts)
        {
            for (var i = 0; i < parts.Length; i++)
            {
                // Only the last part ends the message; Deliver("{\"a\":", "1}") writes two frames,
                // and only the second has EndOfMessage true.
                _frames.Writer.TryWrite((Encoding.UTF8.GetBytes(parts[i]), i == parts.Length - 1));
            }
        }

        public void DeliverClose()
        {
            _frames.Writer.TryWrite((null, true));
        }

        public Task CloseAsync(WebSocketCloseStatus closeStatus, string statusDescription,
            CancellationToken cancellationToken)
        {
            // Kept so that tests can check which close status the client sent.
            CloseStatus = closeStatus;
            State = ClientWebSocketState.Closed;
            DeliverClose();
            return Task.CompletedTask;
        }

        public Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType messageType, bool endOfMessage,
            CancellationToken cancellationToken)
        {
            // Each call is recorded as one entry, so a message sent in several calls shows up as
            // several entries.
            Sent.Enqueue(Encoding.UTF8.GetString(buffer.Array, buffer.Offset, buffer.Count));
            return Task.CompletedTask;
        }

        public async Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer,
            CancellationToken cancellationToken)
        {
            // The token cancels only the wait for the next frame.
            var (data, endOfMessage) = await _frames.Reader.ReadAsync(cancellationToken);
            // The null data written by DeliverClose is read as a normal close.
            if (data == null)
            {
                return new WebSocketReceiveResult(0, WebSocketMessageType.Close, true,
                    WebSocketCloseStatus.NormalClosure, null);
            }

            // The buffer must have room for the whole frame after its offset, or the copy throws;
            // a frame is never split across receives.
            data.CopyTo(buffer.Array, buffer.Offset);
            return new WebSocketReceiveResult(data.Length, WebSocketMessageType.Text, endOfMessage);
        }

        public void SetRequestHeader(string headerName, string headerValue)
        {
            RequestHeaders[headerName] = headerValue;
        }

        /// <summary>
        /// Only marks the socket; tests read Disposed to see which sockets the client let go.
        /// </summary>
        public void Dispose()
        {
            Disposed = true;
        }
    }
}
