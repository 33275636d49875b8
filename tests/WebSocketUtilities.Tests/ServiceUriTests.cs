/*
 * Checks how the client picks its websocket address: when the harness reads the address from the
 * environment, an http or https service URL becomes a ws or wss URI with the websocket path
 * appended. A harness that is not told to read from the environment keeps its fixed test URI. A
 * missing or unparsable variable makes building the harness throw a SkylineException.
 */
using NationalInstruments.Skyline.MessageBus;
using Xunit;

namespace NationalInstruments.Skyline.WebSocketUtilities.Tests
{
    /// <summary>
    /// Shares a collection with the other tests that set the service URL's environment variable.
    /// </summary>
    [Collection(Constants.UserServicesUrl)]
    public class ServiceUriTests
    {
        [Theory]
        [InlineData("http://users.test:8080", "ws://users.test:8080/niuser/v2/websocket")]
        [InlineData("https://users.test", "wss://users.test/niuser/v2/websocket")]
        public async Task ReadsTheServiceUrlFromTheEnvironment(string userServicesUrl, string expectedUri)
        {
            Environment.SetEnvironmentVariable(Constants.UserServicesUrl, userServicesUrl);
            var fromEnvironment = new ClientHarness(readUriFromEnvironment: true);
            // This harness is built after the variable is set, so it shows that the fixed URI is
            // still used while the variable holds a value.
            var custom = new ClientHarness();

            await fromEnvironment.Client.ConnectAsync();
            await custom.Client.ConnectAsync();

            Assert.Equal(new Uri(expectedUri), fromEnvironment.Sockets[0].Uri);
            Assert.Equal(ClientHarness.TestUri, custom.Sockets[0].Uri);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("not a url")]
        public void ThrowsWhenTheServiceUrlIsMissingOrMalformed(string userServicesUrl)
        {
            // Setting null deletes the variable, which covers the missing case.
            Environment.SetEnvironmentVariable(Constants.UserServicesUrl, userServicesUrl);

            Assert.Throws<SkylineException>(() => new ClientHarness(readUriFromEnvironment: true));
        }
    }
}
