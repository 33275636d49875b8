/*
 * The client's public surface: connect, close, dispose, and a WorkspaceCreated event raised for
 * each workspace-created message.
 */
using System;
using System.Threading.Tasks;

namespace NationalInstruments.Skyline.WebSocketUtilities
{
    public interface IUserServicesWebSocketClient : IDisposable
    {
        event EventHandler<WorkspaceCreatedEventArgs> WorkspaceCreated;

        Task ConnectAsync();

        Task CloseAsync();
    }
}
