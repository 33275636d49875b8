// Stand-in for the maker's MessageBus library, which no registry serves: only the members this
// project calls.
namespace NationalInstruments.Skyline.MessageBus.Errors
{
    /// <summary>
    /// Error codes of the web services' requests.
    /// </summary>
    public static class WebServicesErrorCodes
    {
        public const int ErrorParsingRequest = 100;
    }
}
