/*
 * Returns a new ClientWebSocket on every call, so each connect attempt gets an unused socket.
 */
namespace NationalInstruments.Skyline.WebSocketUtilities
{
    public class ClientWebSocketFactory : IClientWebSocketFactory
    {
        public IClientWebSocket CreateClientWebSocket()
        {
            return new ClientWebSocket();
        }
    }
}
