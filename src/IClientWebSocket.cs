/*
 * Adds the two options that must be set before connecting to IWebSocket: keep-alive and request
 * headers.
 */
using System;

namespace NationalInstruments.Skyline.WebSocketUtilities
{
    public interface IClientWebSocket : IWebSocket
    {
        TimeSpan KeepAliveInterval { get; set; }

        void SetRequestHeader(string headerName, string headerValue);
    }
}
