/*
 * The harness is itself the socket factory, user-service facade, trace logger and wait source, and
 * hands itself to the client for all four through TestClient. Tests set ConnectResults and
 * SubscribeResponse before calling ConnectAsync, because each socket reads them once, when
 * CreateClientWebSocket makes it. Afterwards they inspect Sockets, SessionKeyRequests, Errors and
 * Workspaces, or wait on them with WaitUntil and NextWorkspace.
 */
using System.Collections.Concurrent;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using Xunit;

namespace NationalInstruments.Skyline.WebSocketUtilities.Tests
{
    /// <summary>
    /// Joins a client to the test doubles: it makes the sockets, each connecting as the next queued
    /// result says, hands out session-key-1, session-key-2 and so on, keeps the logged errors, gives
    /// fixed waits and collects the workspaces that WorkspaceCreated carries.
    /// </summary>
    public class ClientHarness : IClientWebSocketFactory, IUserServicesFacade, ITraceLogger, IDurationGenerator
    {
        public const string ApiKey = "whitelisted-api-key";
        public const string SubscribeRequest = "{\"Action\":\"UserAsyncWorkspacesSubscribeRequest\"}";
        public static readonly Uri TestUri = new Uri("ws://users.test/niuser/v2/websocket");
        /// <summary>
        /// Bounds WaitUntil and NextWorkspace, so a client that never gets there fails the test
        /// after 10 seconds instead of hanging it.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Returned whatever total is asked for; the retry tests expect one more connect attempt
        /// than there are waits.
        /// </summary>
        private readonly TimeSpan[] _waits;

        public ClientHarness(TimeSpan[] waits = null, bool readUriFromEnvironment = false)
        {
            // Without waits, the client is given an empty sequence.
            _waits = waits ?? new TimeSpan[0];
            // With readUriFromEnvironment, the custom URI passed on is null instead of TestUri.
            Client = new TestClient(this, readUriFromEnvironment ? null : TestUri);
            // Subscribed in the constructor, before any connect, so no event can come before the
            // handler is in place.
            Client.WorkspaceCreated += (sender, e) => Workspaces.Add(e.Workspace);
        }

        public UserServicesWebSocketClient Client { get; }

        /// <summary>
        /// One result is dequeued for each socket made; once the queue is empty, every further
        /// socket opens.
        /// </summary>
        public Queue<ConnectResult> ConnectResults { get; } = new Queue<ConnectResult>();

        /// <summary>
        /// Read as each socket is made, so a change affects only sockets made after it.
        /// </summary>
        public string SubscribeResponse { get; set; } = "{\"Action\":\"UserAsyncWorkspacesSubscribeResponse\"}";

        public List<FakeClientWebSocket> Sockets { get; } = new List<FakeClientWebSocket>();

        public ConcurrentQueue<(string ApiKey, AuthPolicy[] Policies)> SessionKeyRequests { get; } =
            new ConcurrentQueue<(string ApiKey, AuthPolicy[] Policies)>();

        public ConcurrentQueue<string> Errors { get; } = new ConcurrentQueue<string>();

        /// <summary>
        /// A blocking collection lets NextWorkspace wait for an event raised on the client's
        /// receive path.
        /// </summary>
        public BlockingCollection<AuthWorkspace> Workspaces { get; } = new BlockingCollection<AuthWorkspace>();

        /// <summary>
        /// Joins the parts without escaping, so id and name must not hold quotes or backslashes;
        /// ("w1", "A", true, false) gives
        /// {"Action":"UserWorkspacesCreatedRoutedMessage","Workspace":{"id":"w1","name":"A","enabled":true,"default":false}}.
        /// </summary>
        public static string WorkspaceMessage(string id, string name, bool enabled, bool isDefault)
        {
            return "{\"Action\":\"UserWorkspacesCreatedRoutedMessage\",\"Workspace\":{\"id\":\"" + id + "\",\"name\":\"" +
                name + "\",\"enabled\":" + (enabled ? "true" : "false") + ",\"default\":" + (isDefault ? "true" : "false") + "}}";
        }

        public static void WaitUntil(Func<bool> condition)
        {
            Assert.True(SpinWait.SpinUntil(condition, Timeout), "timed out");
        }

        public AuthWorkspace NextWorkspace()
        {
            Assert.True(Workspaces.TryTake(out var workspace, Timeout), "no WorkspaceCreated event");
            return workspace;
        }

        public IClientWebSocket CreateClientWebSocket()
        {
            var socket = new FakeClientWebSocket(
                ConnectResults.Count > 0 ? ConnectResults.Dequeue() : ConnectResult.Opens, SubscribeResponse);
            // The lock guards the list, because the client may make sockets while a test is
            // reading them.
            lock (Sockets)
            {
                Sockets.Add(socket);
            }

            return socket;
        }

        public string GetSessionKey(string apiKey, AuthPolicy[] policies)
        {
            SessionKeyRequests.Enqueue((apiKey, policies));
            // Counted after the enqueue, so the first call gives session-key-1 and the second
            // session-key-2.
            return $"session-key-{SessionKeyRequests.Count}";
        }

        /// <summary>
        /// Info messages are dropped; only errors are kept.
        /// </summary>
        public void Info(string message)
        {
        }

        public void Error(string message)
        {
            Errors.Enqueue(message);
        }

        public IEnumerable<TimeSpan> GetProgressiveIncreasingDurationsWithJitter(TimeSpan totalDuration)
        {
            return _waits;
        }

        /// <summary>
        /// Opens the protected constructor, which takes the duration generator.
        /// </summary>
        private class TestClient : UserServicesWebSocketClient
        {
            /// <summary>
            /// The harness fills each interface parameter, with ApiKey as the key and one minute as
            /// the time span.
            /// </summary>
            public TestClient(ClientHarness harness, Uri customWebSocketUri)
                : base(harness, harness, TimeSpan.FromMinutes(1), harness, harness, ApiKey, customWebSocketUri)
            {
            }
        }
    }
}
