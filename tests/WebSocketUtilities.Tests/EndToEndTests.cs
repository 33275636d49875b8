/*
 * Starts the user service as a child process and runs the real client against it: the client gets
 * its session key over HTTP and subscribes, then each workspace created by a POST must come back
 * as one WorkspaceCreated with the same id and name.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using Xunit;

namespace NationalInstruments.Skyline.WebSocketUtilities.Tests
{
    /// <summary>
    /// The real socket and client, with the example's facade and logger, against the stand-in user
    /// service on a free loopback port.
    /// </summary>
    [Collection(Constants.UserServicesUrl)]
    public class EndToEndTests
    {
        [Fact]
        public async Task RaisesWorkspaceCreatedForEachWorkspaceThatTheUserServiceCreates()
        {
            // Binding to port 0 gets a free loopback port; the listener stops so that the service
            // can take the port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            var url = $"http://127.0.0.1:{port}";
            using var userService = Process.Start("dotnet",
                new[] { Path.Combine(AppContext.BaseDirectory, "UserService.dll"), "--urls", url, "--ApiKey", "api-key" });
            try
            {
                using var http = new HttpClient { BaseAddress = new Uri(url) };
                // Any answer, even an error status, shows that the service is listening; only a
                // failed request keeps the loop waiting.
                ClientHarness.WaitUntil(() => http.GetAsync("/").ContinueWith(get => !get.IsFaulted).Result);
                // Tests in the collection named after this variable do not run in parallel under
                // xUnit, so the value set here is not changed by another test while this one runs.
                Environment.SetEnvironmentVariable(Constants.UserServicesUrl, url);
                var workspaces = new BlockingCollection<AuthWorkspace>();
                using var client = new UserServicesWebSocketClient(new ClientWebSocketFactory(),
                    new HttpUserServicesFacade(url), TimeSpan.FromSeconds(5), new ConsoleTraceLogger(), "api-key");
                client.WorkspaceCreated += (sender, e) => workspaces.Add(e.Workspace);
                await client.ConnectAsync();

                foreach (var name in new[] { "First", "Second" })
                {
                    // The body holds only the name; the service makes up the id and answers with
                    // it.
                    var response = await http.PostAsync("/niuser/v1/workspaces", 
                        new StringContent(new JsonObject { ["name"] = name }.ToJsonString()));
                    var created = JsonNode.Parse(await response.Content.ReadAsStringAsync());

                    // Ten seconds for the notice to travel from the service through the socket to
                    // the event.
                    Assert.True(workspaces.TryTake(out var workspace, TimeSpan.FromSeconds(10)));
                    Assert.Equal((created["id"].GetValue<string>(), name), (workspace.Id, workspace.Name));
                }

                // The close is bounded, so a close handshake that never ends fails the test.
                await client.CloseAsync().WaitAsync(TimeSpan.FromSeconds(10));
            }
            finally
            {
                // Runs even when an assertion fails, and kills the whole process tree, so no
                // service is left holding the port.
                userService.Kill(true);
            }
        }
    }
}
