/*
 * Values match System.Net.WebSockets.WebSocketState one for one, which ClientWebSocket.State
 * relies on when it casts.
 */
namespace NationalInstruments.Skyline.WebSocketUtilities
{
    public enum ClientWebSocketState
    {
        None = 0,
        Connecting = 1,
        Open = 2,
        CloseSent = 3,
        CloseReceived = 4,
        Closed = 5,
        Aborted = 6
    }
}
