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
            var (apiKey, policies) = harness.SessionKeyRequests.Single();
            var statement = policies.Single().Statements.Single();
            Assert.Equal(ApiKey, apiKey);
            Assert.Equal(new[] { "workspace:Read" }, statement.Actions);
            Assert.Equal(new[] { "*" }, statement.Resources);
            Assert.Equal("*", statement.Workspace);
            Assert.Equal("session-key-1", socket.RequestHeaders["x-ni-api-key"]);
            Assert.Equal(SubscribeRequest, socket.Sent.Single());
            socket.Deliver(WorkspaceMessage("id-1", "First", true, false));
            socket.Deliver(WorkspaceMessage("id-2", "Second", false, true));
            AssertWorkspace(harness.NextWorkspace(), "id-1", "First", true, false);
            AssertWorkspace(harness.NextWorkspace(), "id-2", "Second", false, true);
        }

        private static void AssertWorkspace(AuthWorkspace workspace, string id, string name, bool enabled, bool isDefault)
        {
            Assert.Equal((id, name, enabled, isDefault), (workspace.Id, workspace.Name, workspace.Enabled, workspace.IsDefault));
        }
    }
}
