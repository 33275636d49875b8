// Stand-in for the managed ClientWebSocket of the NuGet package System.Net.WebSockets.Client.Managed,
// which the registry here does not serve. Only the members that this project's type tests use are
// declared; nothing here creates one.
namespace System.Net.WebSockets.Managed
{
    /// <summary>
    /// The managed client WebSocket that platforms without a built-in client get.
    /// </summary>
    public abstract class ClientWebSocket : WebSocket
    {
        public abstract ClientWebSocketOptions Options { get; }
    }
}
