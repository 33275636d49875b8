/*
 * Checks the client's connect retries through the harness: each attempt makes a new socket, so the
 * socket count counts attempts, and the fixed waits set how many attempts there are.
 */
using System.Net.WebSockets;
using Xunit;

namespace NationalInstruments.Skyline.WebSocketUtilities.Tests
{
    public class ConnectRetryTests
    {
        private static readonly TimeSpan[] TwoWaits = { TimeSpan.FromMilliseconds(1), TimeSpan.FromMilliseconds(2) };

        [Fact]
        public async Task RetriesWithANewSocketUntilAnAttemptOpens()
        {
            var harness = new ClientHarness(TwoWaits);
            harness.ConnectResults.Enqueue(ConnectResult.Throws);
            harness.ConnectResults.Enqueue(ConnectResult.StaysClosed);

            await harness.Client.ConnectAsync();

            // Throws, then StaysClosed, then the empty queue gives Opens: three sockets, only the
            // last one open.
            Assert.Equal(3, harness.Sockets.Count);
            Assert.Equal(ClientWebSocketState.Open, harness.Sockets[2].State);
            // Both failed sockets are disposed; the open one is kept.
            Assert.Equal(new[] { true, true, false }, harness.Sockets.Select(socket => socket.Disposed));
        }

        [Theory]
        [InlineData(ConnectResult.Throws)]
        [InlineData(ConnectResult.StaysClosed)]
        public async Task ThrowsAfterTheWaitsPlusOneFailedAttempts(ConnectResult connectResult)
        {
            var harness = new ClientHarness(TwoWaits);
            // Four failing results are more than the three attempts that two waits allow, so every
            // attempt fails.
            foreach (var attempt in Enumerable.Range(0, 4))
            {
                harness.ConnectResults.Enqueue(connectResult);
            }

            await Assert.ThrowsAsync<WebSocketException>(harness.Client.ConnectAsync);

            Assert.Equal(3, harness.Sockets.Count);
        }

        [Fact]
        public async Task CloseAsyncDuringARetryWaitEndsConnectAsyncWithoutConnecting()
        {
            // A one-minute wait makes sure that CloseAsync arrives while the client is waiting to
            // retry.
            var harness = new ClientHarness(new[] { TimeSpan.FromMinutes(1) });
            harness.ConnectResults.Enqueue(ConnectResult.Throws);

            var connecting = harness.Client.ConnectAsync();
            ClientHarness.WaitUntil(() => harness.Sockets.Count == 1);
            await harness.Client.CloseAsync();

            await connecting.WaitAsync(TimeSpan.FromSeconds(10));
            // A single socket shows that no attempt was made after the close.
            Assert.Single(harness.Sockets);
        }
    }
}
