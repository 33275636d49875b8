// Stand-in for SystemClientWebSocket of the NuGet package System.Net.WebSockets.Client.Managed,
// which the registry here does not serve. It always hands on to the runtime's own ClientWebSocket,
// which works on every platform here.
using System.Threading;
using System.Threading.Tasks;

namespace System.Net.WebSockets
{
    /// <summary>
    /// Creates the client WebSocket that the platform supports, and connects it.
    /// </summary>
    public static class SystemClientWebSocket
    {
        public static WebSocket CreateClientWebSocket()
        {
            return new ClientWebSocket();
        }

        public static Task ConnectAsync(WebSocket clientWebSocket, Uri uri, CancellationToken cancellationToken)
        {
            return ((ClientWebSocket) clientWebSocket).ConnectAsync(uri, cancellationToken);
        }
    }
}
