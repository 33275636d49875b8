/*
 * Wraps a socket obtained from SystemClientWebSocket.CreateClientWebSocket behind
 * IClientWebSocket. State, close, send and receive go straight to the wrapped socket, while
 * connecting goes through SystemClientWebSocket.ConnectAsync. Keep-alive and request headers can
 * only be reached on the concrete types, so those members check for
 * System.Net.WebSockets.ClientWebSocket or the Managed ClientWebSocket. For any other socket type
 * they do nothing. Dispose releases the wrapped socket once.
 */
using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace NationalInstruments.Skyline.WebSocketUtilities
{
    public class ClientWebSocket : IClientWebSocket
    {
        private readonly WebSocket _webSocket;
        private bool _disposed;

        public ClientWebSocket()
        {
            _webSocket = SystemClientWebSocket.CreateClientWebSocket();
        }

        /// <summary>
        /// The cast works because ClientWebSocketState uses the same values, 0 to 6, as
        /// System.Net.WebSockets.WebSocketState.
        /// </summary>
        public ClientWebSocketState State => (ClientWebSocketState) _webSocket.State;

        public TimeSpan KeepAliveInterval
        {
            get
            {
                if (_webSocket is System.Net.WebSockets.ClientWebSocket sysWebSocket)
                {
                    return sysWebSocket.Options.KeepAliveInterval;
                }
                if (_webSocket is System.Net.WebSockets.Managed.ClientWebSocket managedWebSocket)
                {
                    return managedWebSocket.Options.KeepAliveInterval;
                }

                // A socket of any other type reports TimeSpan.Zero.
                return default;
            }
            set
            {
                if (_webSocket is System.Net.WebSockets.ClientWebSocket sysWebSocket)
                {
                    sysWebSocket.Options.KeepAliveInterval = value;
                }

                // A socket of any other type ignores the value without error.
                if (_webSocket is System.Net.WebSockets.Managed.ClientWebSocket managedWebSocket)
                {
                    managedWebSocket.Options.KeepAliveInterval = value;
                }
            }
        }

        public Task ConnectAsync(Uri uri, CancellationToken cancellationToken)
        {
            return SystemClientWebSocket.ConnectAsync(_webSocket, uri, cancellationToken);
        }

        public Task CloseAsync(WebSocketCloseStatus closeStatus, string statusDescription,
            CancellationToken cancellationToken)
        {
            return _webSocket.CloseAsync(closeStatus, statusDescription, cancellationToken);
        }

        public Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken cancellationToken)
        {
            return _webSocket.ReceiveAsync(buffer, cancellationToken);
        }

        public Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType messageType, bool endOfMessage,
            CancellationToken cancellationToken)
        {
            return _webSocket.SendAsync(buffer, messageType, endOfMessage, cancellationToken);
        }

        /// <summary>
        /// Headers go into the opening handshake, so they must be set before ConnectAsync. On an
        /// unrecognised socket type the header is dropped silently.
        /// </summary>
        public void SetRequestHeader(string headerName, string headerValue)
        {
            if (_webSocket is System.Net.WebSockets.ClientWebSocket sysWebSocket)
            {
                sysWebSocket.Options.SetRequestHeader(headerName, headerValue);
            }
            else if (_webSocket is System.Net.WebSockets.Managed.ClientWebSocket managedWebSocket)
            {
                managedWebSocket.Options.SetRequestHeader(headerName, headerValue);
            }
        }

        /// <summary>
        /// On the finalizer path (disposing false) the wrapped socket is left alone. The flag turns
        /// repeat calls into no-ops.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _webSocket.Dispose();
                }

                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
