// Stand-in for the maker's MessageBus library, which no registry serves: only the members this
// project calls. The library's caller hands in the implementation.
using NationalInstruments.Skyline.MessageBus.Auth;

namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// The user service's calls that the WebSocket clients need.
    /// </summary>
    public interface IUserServicesFacade
    {
        /// <summary>
        /// Exchanges an API key for a session key limited to the given policies.
        /// </summary>
        string GetSessionKey(string apiKey, AuthPolicy[] policies);
    }
}
