/*
 * Base for clients that keep one socket open with retries, reconnect after an unexpected close,
 * and exchange JSON text messages. ConnectAsync works through jittered wait durations; each
 * attempt creates a fresh socket from the factory and runs the overridable ConnectCoreAsync.
 * CloseAsync cancels pending retry waits and marks the client as closing. All receives share one
 * 64 KiB buffer, so only one receive may run at a time. A close frame makes receives return null
 * and, unless the client is closing, triggers a reconnect from inside the receive call. Dispose
 * closes the client unless it is already closing, then releases the socket and the token source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Errors;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.Http;

namespace NationalInstruments.Skyline.WebSocketUtilities
{
    public abstract class WebSocketClientBase : IDisposable
    {
        private readonly IClientWebSocketFactory _webSocketFactory;
        private readonly IDurationGenerator _durationGenerator;
        private readonly TimeSpan _totalConnectRetryDuration;
        /// <summary>
        /// Cancelled only by CloseAsync. After that, retry waits end at once, so ConnectAsync
        /// returns instead of retrying.
        /// </summary>
        private readonly CancellationTokenSource _connectRetryCancellationTokenSource;
        /// <summary>
        /// Every receive overwrites this buffer, which is why ReceiveMessageAsync copies each
        /// fragment out before reading the next one.
        /// </summary>
        private ArraySegment<byte> _buffer;
        private IClientWebSocket _webSocket;
        private bool _disposed;
        /// <summary>
        /// Set by CloseAsync. It tells ReceiveAsync that a close frame is expected, so no reconnect
        /// happens, and tells Dispose not to close a second time.
        /// </summary>
        private bool _closing;

        protected WebSocketClientBase(
            IClientWebSocketFactory webSocketFactory,
            IDurationGenerator durationGenerator,
            TimeSpan totalConnectRetryDuration,
            ITraceLogger traceLogger)
        {
            _webSocketFactory = webSocketFactory;
            _durationGenerator = durationGenerator;
            _totalConnectRetryDuration = totalConnectRetryDuration;
            _connectRetryCancellationTokenSource = new CancellationTokenSource();
            TraceLogger = traceLogger;
            _buffer = WebSocket.CreateClientBuffer(65536, 65536);
        }

        protected Uri WebSocketUri { get; set; }

        protected ITraceLogger TraceLogger { get; }

        public async Task ConnectAsync()
        {
            // There is one more attempt than durations. For example, 3 durations give attempts 1
            // to 4, with waits after attempts 1, 2 and 3 and none after attempt 4.
            var waitDurations = _durationGenerator
                .GetProgressiveIncreasingDurationsWithJitter(_totalConnectRetryDuration).ToArray();

            for (var attempt = 1; attempt <= waitDurations.Length + 1; attempt++)
            {
                try
                {
                    await CreateSocketAndConnectAsync().ConfigureAwait(false);

                    // A connect that finishes without reaching Open counts as a failed attempt and
                    // is retried.
                    if (_webSocket.State == ClientWebSocketState.Open)
                    {
                        return;
                    }

                    TraceLogger.Info(
                        $"Retry attempt {attempt} to connect to web socket with Uri {WebSocketUri} failed.");
                }
                catch (WebSocketException error)
                {
                    TraceLogger.Info(
                        $"Retry attempt {attempt} to connect to web socket with Uri {WebSocketUri} failed. Exception: {error.Message}");

                    // We don't get attempt to connect for the last catch block, we will throw exception if our connection is not successful into catch block
                    if (attempt > waitDurations.Length)
                    {
                        throw;
                    }
                }

                // We don't get attempt to connect for the last catch block, that's why we need the check here
                if (attempt <= waitDurations.Length)
                {
                    try
                    {
                        await Task.Delay(waitDurations[attempt - 1], _connectRetryCancellationTokenSource.Token)
                            .ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation from CloseAsync returns quietly without an exception,
                        // leaving the socket not open.
                        TraceLogger.Info($"Connection attempt to web socket with Uri {WebSocketUri} was cancelled.");
                        return;
                    }
                }
            }

            // Reached only when the last attempt ended without an exception and without reaching
            // Open.
            if (_webSocket.State != ClientWebSocketState.Open)
            {
                throw new WebSocketException($"Websocket could not connect after {waitDurations.Length + 1} retries.");
            }
        }

        private Task CreateSocketAndConnectAsync()
        {
            // The previous socket, from a failed attempt or a closed connection, is disposed first.
            _webSocket?.Dispose();
            // A ClientWebSocket can be connected only once, so each attempt needs a new socket.
            _webSocket = _webSocketFactory.CreateClientWebSocket();

            // Set before ConnectCoreAsync, because socket options cannot be changed after
            // connecting starts.
            _webSocket.KeepAliveInterval = TimeSpan.FromSeconds(30);

            return ConnectCoreAsync(_webSocket);
        }

        public virtual async Task CloseAsync()
        {
            _connectRetryCancellationTokenSource.Cancel();
            _closing = true;
            // Only an open socket gets a close handshake. Otherwise CloseAsync only cancels
            // retries and sets the flag.
            if (_webSocket?.State == ClientWebSocketState.Open)
            {
                await _webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure,
                    "WebSocket closure requested by client", CancellationToken.None).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Overrides call this after setting headers. It uses the field, which is the same socket
        /// as the argument when reached through CreateSocketAndConnectAsync.
        /// </summary>
        protected virtual Task ConnectCoreAsync(IClientWebSocket webSocket)
        {
            return _webSocket.ConnectAsync(WebSocketUri, CancellationToken.None);
        }

        protected Task SendObjectAsJsonAsync(object messageObj)
        {
            // The whole serialized object goes out as one complete text message.
            return _webSocket.SendAsync(MessageToArraySegment(messageObj), WebSocketMessageType.Text, true,
                CancellationToken.None);
        }

        protected async Task<string> ReceiveMessageAsync()
        {
            var result = await ReceiveAsync().ConfigureAwait(false);
            if (result == null)
            {
                return null;
            }

            // Fast path: a message that fits in one receive is decoded straight from the buffer.
            if (result.EndOfMessage)
            {
                return Encoding.UTF8.GetString(_buffer.Array, _buffer.Offset, result.Count);
            }

            // Larger messages arrive in pieces of at most 65536 bytes each. Each piece is copied
            // into the list before the next receive overwrites the buffer.
            var receivedBytes = new List<byte>(new ArraySegment<byte>(_buffer.Array, _buffer.Offset, result.Count));
            while (!result.EndOfMessage)
            {
                result = await ReceiveAsync().ConfigureAwait(false);
                if (result == null)
                {
                    // A close in the middle of a message drops the bytes already collected.
                    return null;
                }

                receivedBytes.AddRange(new ArraySegment<byte>(_buffer.Array, _buffer.Offset, result.Count));
            }

            return Encoding.UTF8.GetString(receivedBytes.ToArray());
        }

        private async Task<WebSocketReceiveResult> ReceiveAsync()
        {
            // With no cancellation, a pending receive ends only when data or a close frame arrives
            // or the socket fails.
            var result = await _webSocket.ReceiveAsync(_buffer, CancellationToken.None).ConfigureAwait(false);
            if (result.CloseStatus.HasValue)
            {
                if (!_closing)
                {
                    TraceLogger.Error("Websocket connection unexpectedly closed");
                    // The reconnect runs inside this call, so the caller sees null only after the
                    // reconnect finishes or throws.
                    await ConnectAsync().ConfigureAwait(false);
                }

                return null;
            }

            // An empty message is logged but still returned, so callers get an empty string.
            if (result.Count == 0)
            {
                TraceLogger.Error("Received unexpected empty message from websocket");
            }

            return result;
        }

        /// <summary>
        /// A JSON parse failure becomes an ErrorParsingRequest result instead of an exception; any
        /// other exception still propagates.
        /// </summary>
        protected static ResultTuple<T> DeserializeObject<T>(string value)
        {
            try
            {
                return new ResultTuple<T>(HttpUtility.DeserializeObject<T>(value));
            }
            catch (JsonException jsonError)
            {
                return new ResultTuple<T>(new Error(WebServicesErrorCodes.ErrorParsingRequest, jsonError.Message));
            }
        }

        private static ArraySegment<byte> MessageToArraySegment(object messageObj)
        {
            return new ArraySegment<byte>(Encoding.UTF8.GetBytes(HttpUtility.SerializeObject(messageObj)));
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                if (!_closing)
                {
                    // Calls the virtual CloseAsync, so a subclass override (such as awaiting a
                    // receive loop) runs too, blocking the calling thread.
                    CloseAsync().Wait();
                }

                _webSocket?.Dispose();
                _connectRetryCancellationTokenSource.Dispose();
                _disposed = true;
            }
        }
    }
}
