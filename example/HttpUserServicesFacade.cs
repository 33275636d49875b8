using System.IO;
using System.Net.Http;
using System.Text;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.SkylineUtilities.Http;

/// <summary>
/// Asks the user service's session-key route over HTTP: the API key goes in x-ni-api-key, the
/// policies in the body, and the session key comes back as text.
/// </summary>
public class HttpUserServicesFacade : IUserServicesFacade
{
    private static readonly HttpClient HttpClient = new HttpClient();
    private readonly string _userServicesUrl;

    public HttpUserServicesFacade(string userServicesUrl)
    {
        _userServicesUrl = userServicesUrl;
    }

    public string GetSessionKey(string apiKey, AuthPolicy[] policies)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, _userServicesUrl + "/niuser/v1/session-keys")
        {
            Content = new StringContent(HttpUtility.SerializeObject(policies), Encoding.UTF8, "application/json")
        };
        request.Headers.Add("x-ni-api-key", apiKey);
        using var response = HttpClient.Send(request);
        response.EnsureSuccessStatusCode();
        using var reader = new StreamReader(response.Content.ReadAsStream());
        return reader.ReadToEnd();
    }
}
