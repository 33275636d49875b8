/*
 * Connects to the user services websocket, subscribes to workspace notifications and raises
 * WorkspaceCreated for each pushed message. Before the base connect runs, it gets a session key
 * limited to workspace reads and sends it as the x-ni-api-key header. Once the socket is open it
 * sends a subscribe request and reads one reply. Only a reply that parses and has the expected
 * action starts the background receive loop, which CloseAsync later awaits. By default the URI
 * comes from the User Services URL environment variable with its scheme switched to ws or wss.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using Constants = NationalInstruments.Skyline.MessageBus.Constants;

namespace NationalInstruments.Skyline.WebSocketUtilities
{
    public class UserServicesWebSocketClient : WebSocketClientBase, IUserServicesWebSocketClient
    {
        private const string WebSocketRoute = "/niuser/v2/websocket";
        private readonly string _whitelistedApiKey;
        private readonly IUserServicesFacade _userServices;
        /// <summary>
        /// Holds the receive loop started after a successful subscribe, and stays null until then.
        /// CloseAsync awaits it so that closing waits for the loop to end.
        /// </summary>
        private Task _waitForMessageTask;

        public UserServicesWebSocketClient(
            IClientWebSocketFactory webSocketFactory,
            IUserServicesFacade userServices,
            TimeSpan totalConnectRetryDuration,
            ITraceLogger traceLogger,
            string whitelistedApiKey,
            Uri customWebSocketUri = null)
            : this(
                webSocketFactory,
                new DurationGenerator(),
                totalConnectRetryDuration,
                userServices,
                traceLogger,
                whitelistedApiKey,
                customWebSocketUri)
        {
        }

        protected UserServicesWebSocketClient(
            IClientWebSocketFactory webSocketFactory,
            IDurationGenerator durationGenerator,
            TimeSpan totalConnectRetryDuration,
            IUserServicesFacade userServices,
            ITraceLogger traceLogger,
            string whitelistedApiKey,
            Uri customWebSocketUri = null)
            : base(webSocketFactory, durationGenerator, totalConnectRetryDuration, traceLogger)
        {
            _userServices = userServices;
            // Passing a custom URI skips the environment lookup, so construction does not throw
            // when the variable is unset.
            WebSocketUri = customWebSocketUri ?? GetUserServicesWebSocketUri();
            _whitelistedApiKey = whitelistedApiKey;
        }

        public event EventHandler<WorkspaceCreatedEventArgs> WorkspaceCreated;

        /// <summary>
        /// The base runs this on every connect attempt, including reconnects after an unexpected
        /// close. Each run therefore gets a new session key and sends a new subscription.
        /// </summary>
        protected override async Task ConnectCoreAsync(IClientWebSocket webSocket)
        {
            var sessionKey = GetSessionKey(_whitelistedApiKey);

            // Must come before the base connect, because the header is sent in the handshake.
            webSocket.SetRequestHeader("x-ni-api-key", sessionKey);

            await base.ConnectCoreAsync(webSocket).ConfigureAwait(false);

            var request = new JsonWebSocketAsyncWorkspacesSubscribeRequest();

            await SendObjectAsJsonAsync(request).ConfigureAwait(false);

            var response = await ReceiveMessageAsync().ConfigureAwait(false);
            // Null means a close frame arrived. By then the base has already reconnected (unless
            // closing), and that reconnect ran this method again, so no loop is started here.
            if (response == null)
            {
                return;
            }

            var responseResult = DeserializeObject<JsonWebSocketAsyncWorkspacesSubscribeResponse>(response);
            // A parse error or a wrong action is only logged. The connection stays open, but no
            // receive loop is started for it.
            if (responseResult.HasError || responseResult.Result.Action != JsonWebSocketAsyncWorkspacesSubscribeResponseAction.UserAsyncWorkspacesSubscribeResponse)
            {
                TraceLogger.Error(
                    $"Received unexpected response from user service websocket subscribe request: {response}");
                return;
            }

            // Deliberately not awaited; the loop runs until a receive returns null. When a
            // reconnect happens inside the loop, this field gets the new loop's task, and the old
            // loop exits once its receive returns null.
            _waitForMessageTask = WaitForMessageAsync();
        }

        public override async Task CloseAsync()
        {
            // The base sets the closing flag, so the loop's pending receive returns null on the
            // close frame instead of reconnecting, and the await below then completes.
            await base.CloseAsync().ConfigureAwait(false);

            if (_waitForMessageTask != null)
            {
                await _waitForMessageTask.ConfigureAwait(false);
            }
        }

        private async Task WaitForMessageAsync()
        {
            while (true)
            {
                var message = await ReceiveMessageAsync().ConfigureAwait(false);
                if (message == null)
                {
                    return;
                }

                // Only a JSON parse error skips a message. The loop logs it and keeps reading.
                var workspaceCreatedMessage = DeserializeObject<JsonWebSocketWorkspaceCreatedMessage>(message);
                if (workspaceCreatedMessage.HasError)
                {
                    TraceLogger.Error($"Received unexpected message from user service websocket: {message}");
                    continue;
                }

                var result = workspaceCreatedMessage.Result;
                // Handlers run one at a time on the loop. If a handler throws, the loop task
                // faults and the exception is rethrown when CloseAsync awaits it.
                WorkspaceCreated?.Invoke(this, new WorkspaceCreatedEventArgs(result.Workspace.ToAuthWorkspace()));
            }
        }

        private string GetSessionKey(string whitelistedApiKey)
        {
            // A single policy whose one statement allows "workspace:Read", with "*" for the other
            // two arguments.
            var policies = new[]
            {
                new AuthPolicy(new[] { new AuthStatement(new[] { "workspace:Read" }, new[] { "*" }, "*") })
            };

            return _userServices.GetSessionKey(whitelistedApiKey, policies);
        }

        private static Uri GetUserServicesWebSocketUri()
        {
            var userServicesUri = Environment.GetEnvironmentVariable(Constants.UserServicesUrl);
            userServicesUri = userServicesUri?.Replace("http://", "ws://").Replace("https://", "wss://");

            // A missing, empty or non-absolute URL throws SkylineException during construction.
            if (string.IsNullOrEmpty(userServicesUri) ||
                !Uri.TryCreate(userServicesUri + WebSocketRoute, UriKind.Absolute, out var uri))
            {
                throw new SkylineException("User Services Url is either invalid or not specified",
                    MessageBus.Errors.SkylineErrorCodes.InternalServiceError);
            }

            return uri;
        }

        private enum JsonWebSocketAsyncWorkspacesSubscribeRequestAction
        {
            UserAsyncWorkspacesSubscribeRequest
        }

        private enum JsonWebSocketAsyncWorkspacesSubscribeResponseAction
        {
            UserAsyncWorkspacesSubscribeResponse
        }

        private enum JsonWebSocketWorkspaceCreatedAction
        {
            UserWorkspacesCreatedRoutedMessage
        }

        private class JsonWebSocketAsyncWorkspacesSubscribeRequest
        {
            public JsonWebSocketAsyncWorkspacesSubscribeRequest()
            {
                // Fixed here so every subscribe request sent carries this action.
                Action = JsonWebSocketAsyncWorkspacesSubscribeRequestAction.UserAsyncWorkspacesSubscribeRequest;
            }

            public JsonWebSocketAsyncWorkspacesSubscribeRequestAction Action { get; set; }
        }

        private class JsonWebSocketAsyncWorkspacesSubscribeResponse
        {
            /// <summary>
            /// Only Action is read. The reply is wrapped with its error state by the base
            /// DeserializeObject.
            /// </summary>
            public JsonWebSocketAsyncWorkspacesSubscribeResponseAction Action { get; set; }
        }

        /// <summary>
        /// Maps the lowercase JSON keys, with "default" going to IsDefault.
        /// </summary>
        private class JsonWorkspace
        {
            [JsonProperty("id")]
            public string Id { get; set; }

            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("enabled")]
            public bool Enabled { get; set; }

            [JsonProperty("default")]
            public bool IsDefault { get; set; }

            public AuthWorkspace ToAuthWorkspace()
            {
                // Arguments are passed in the order id, name, enabled, default.
                return new AuthWorkspace(Id, Name, Enabled, IsDefault);
            }
        }

        private class JsonWebSocketWorkspaceCreatedMessage
        {
            public JsonWebSocketWorkspaceCreatedAction Action { get; set; }
            public JsonWorkspace Workspace { get; set; }
        }
    }
}
