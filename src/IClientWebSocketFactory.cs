/*
 * Lets WebSocketClientBase obtain a fresh socket for each connection attempt.
 */
namespace NationalInstruments.Skyline.WebSocketUtilities
{
    public interface IClientWebSocketFactory
    {
        IClientWebSocket CreateClientWebSocket();
    }
}
