// Stand-in for the maker's MessageBus library, which no registry serves: only the members this
// project calls.
namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// Names shared by the services' clients.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// The environment variable that holds the user service's base URL.
        /// </summary>
        public const string UserServicesUrl = "USER_SERVICES_URL";
    }
}
