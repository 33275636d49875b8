// Stand-in for the managed ClientWebSocketOptions of the NuGet package
// System.Net.WebSockets.Client.Managed, which the registry here does not serve: only the members
// this project calls.
using System.Collections.Generic;

namespace System.Net.WebSockets.Managed
{
    /// <summary>
    /// The options that must be set before the managed client connects.
    /// </summary>
    public sealed class ClientWebSocketOptions
    {
        private readonly Dictionary<string, string> _requestHeaders = new Dictionary<string, string>();

        public TimeSpan KeepAliveInterval { get; set; }

        public void SetRequestHeader(string headerName, string headerValue)
        {
            _requestHeaders[headerName] = headerValue;
        }
    }
}
