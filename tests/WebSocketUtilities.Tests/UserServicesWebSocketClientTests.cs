/*
 * Drives the user services websocket client through a harness that records session key requests,
 * fake sockets, logged errors and raised workspaces. Connecting requests a session key, opens a
 * socket with that key in a header, sends a subscribe request, and then raises WorkspaceCreated
 * for each workspace notice. Other tests cover malformed and fragmented messages, a subscribe
 * reply with another action, reconnecting after a server close, CloseAsync waiting for the receive
 * loop to end, and Dispose before and after connecting.
 */
using System.Net.WebSockets;
using NationalInstruments.Skyline.MessageBus.Auth;
using Xunit;
using static NationalInstruments.Skyline.WebSocketUtilities.Tests.ClientHarness;

namespace NationalInstruments.Skyline.WebSocketUtilities.Tests
{
    public class UserServicesWebSocketClientTests
    {
        [Fact]
        public async Task SubscribesWithAReadOnlySessionKeyAndRaisesWorkspaceCreatedForEachNotice()
        {
            var harness = new ClientHarness();

            await harness.Client.ConnectAsync();

            var socket = harness.Sockets.Single();
            // One connection makes exactly one session key request, and its single policy grants
            // only workspace read on every resource in every workspace.
            var (apiKey, policies) = harness.SessionKeyRequests.Single();
            var statement = policies.Single().Statements.Single();
            Assert.Equal(ApiKey, apiKey);
            Assert.Equal(new[] { "workspace:Read" }, statement.Actions);
            Assert.Equal(new[] { "*" }, statement.Resources);
            Assert.Equal("*", statement.Workspace);
            // The harness numbers the keys it issues, so the first connection carries
            // session-key-1.
            Assert.Equal("session-key-1", socket.RequestHeaders["x-ni-api-key"]);
            Assert.Equal(SubscribeRequest, socket.Sent.Single());
            // The two notices swap their Enabled and IsDefault flags, so each workspace must keep
            // its own values in the order it was delivered.
            socket.Deliver(WorkspaceMessage("id-1", "First", true, false));
            socket.Deliver(WorkspaceMessage("id-2", "Second", false, true));
            AssertWorkspace(harness.NextWorkspace(), "id-1", "First", true, false);
            AssertWorkspace(harness.NextWorkspace(), "id-2", "Second", false, true);
        }

        [Fact]
        public async Task LogsAndSkipsAMalformedMessageAndJoinsOneSplitAcrossFrames()
        {
            var harness = new ClientHarness();
            await harness.Client.ConnectAsync();
            var message = WorkspaceMessage("id-1", "Split", true, false);

            // An incomplete JSON object sent as a whole message must be logged with its text and
            // skipped without stopping the receive loop.
            harness.Sockets[0].Deliver("{\"Action\":");
            // The next message comes in three frames split at 10 and 40 characters, and the client
            // must join them before parsing.
            harness.Sockets[0].Deliver(message.Substring(0, 10), message.Substring(10, 30), message.Substring(40));

            AssertWorkspace(harness.NextWorkspace(), "id-1", "Split", true, false);
            Assert.Contains(harness.Errors, error => error.EndsWith("{\"Action\":"));
        }

        [Fact]
        public async Task LogsASubscribeResponseWithAnotherActionAndRaisesNoEvent()
        {
            // The first reply after subscribing carries a different action, so the later workspace
            // notice must raise no event within 200 ms.
            var harness = new ClientHarness { SubscribeResponse = "{\"Action\":\"UserWorkspacesCreatedRoutedMessage\"}" };

            await harness.Client.ConnectAsync();
            harness.Sockets[0].Deliver(WorkspaceMessage("id-1", "Ignored", true, false));

            Assert.Contains(harness.Errors, error => error.EndsWith(harness.SubscribeResponse));
            Assert.False(harness.Workspaces.TryTake(out _, 200));
        }

        [Fact]
        public async Task ReconnectsWithANewSessionKeyWhenTheServerCloses()
        {
            var harness = new ClientHarness();
            await harness.Client.ConnectAsync();

            // After a server close, the client must dispose the old socket and connect again with
            // a newly issued session key.
            harness.Sockets[0].DeliverClose();

            // Reconnecting happens in the background, so the test waits for a second socket that
            // has already sent its subscribe request.
            WaitUntil(() => harness.Sockets.Count == 2 && harness.Sockets[1].Sent.Count == 1);
            var socket = harness.Sockets[1];
            Assert.True(harness.Sockets[0].Disposed);
            Assert.Equal("session-key-2", socket.RequestHeaders["x-ni-api-key"]);
            Assert.Equal(SubscribeRequest, socket.Sent.Single());
            socket.Deliver(WorkspaceMessage("id-1", "Reconnected", true, false));
            Assert.Equal("Reconnected", harness.NextWorkspace().Name);
        }

        [Fact]
        public async Task CloseAsyncClosesNormallyAndReturnsAfterTheReceiveLoopEnds()
        {
            var harness = new ClientHarness();
            await harness.Client.ConnectAsync();
            using var handlerEntered = new SemaphoreSlim(0);
            using var handlerReleased = new SemaphoreSlim(0);
            // The handler blocks the receive loop inside event dispatch until the test releases
            // it.
            harness.Client.WorkspaceCreated += (sender, e) =>
            {
                handlerEntered.Release();
                handlerReleased.Wait();
            };
            harness.Sockets[0].Deliver(WorkspaceMessage("id-1", "Busy", true, false));
            WaitUntil(() => handlerEntered.CurrentCount == 1);

            // CloseAsync must send a normal close at once, and the 200 ms pause gives it time to
            // complete if it did not wait for the blocked loop.
            var closing = harness.Client.CloseAsync();
            await Task.Delay(200);

            Assert.Equal(WebSocketCloseStatus.NormalClosure, harness.Sockets[0].CloseStatus);
            Assert.False(closing.IsCompleted);
            handlerReleased.Release();
            // Releasing the handler lets the loop end, after which CloseAsync must finish within
            // ten seconds.
            await closing.WaitAsync(TimeSpan.FromSeconds(10));
        }

        [Fact]
        public async Task DisposeWithoutCloseAsyncClosesFirst()
        {
            var harness = new ClientHarness();
            await harness.Client.ConnectAsync();

            // Dispose without CloseAsync must still send a normal close before disposing the
            // socket.
            harness.Client.Dispose();

            Assert.Equal(WebSocketCloseStatus.NormalClosure, harness.Sockets[0].CloseStatus);
            Assert.True(harness.Sockets[0].Disposed);
        }

        [Fact]
        public void DisposeBeforeConnectAsyncDoesNotThrow()
        {
            // No socket exists yet, so Dispose must handle having nothing to close.
            new ClientHarness().Client.Dispose();
        }

        /// <summary>
        /// All four fields are compared as one tuple, so a failure shows every expected and actual
        /// value together.
        /// </summary>
        private static void AssertWorkspace(AuthWorkspace workspace, string id, string name, bool enabled, bool isDefault)
        {
            Assert.Equal((id, name, enabled, isDefault), (workspace.Id, workspace.Name, workspace.Enabled, workspace.IsDefault));
        }
    }
}
