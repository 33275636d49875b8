/*
 * Socket operations shared by the client sockets, mirroring System.Net.WebSockets.WebSocket except
 * that State uses the local ClientWebSocketState enum. ReceiveAsync fills the given buffer and
 * reports the byte count, whether the message ended and any close status.
 */
using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace NationalInstruments.Skyline.WebSocketUtilities
{
    public interface IWebSocket : IDisposable
    {
        ClientWebSocketState State { get; }

        Task ConnectAsync(Uri uri, CancellationToken cancellationToken);

        Task CloseAsync(WebSocketCloseStatus closeStatus, string statusDescription,
            CancellationToken cancellationToken);

        Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType messageType, bool endOfMessage,
            CancellationToken cancellationToken);

        Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken cancellationToken);
    }
}
