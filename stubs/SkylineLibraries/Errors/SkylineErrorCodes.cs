// Stand-in for the maker's MessageBus library, which no registry serves: only the members this
// project calls.
namespace NationalInstruments.Skyline.MessageBus.Errors
{
    /// <summary>
    /// Error codes shared by every service.
    /// </summary>
    public static class SkylineErrorCodes
    {
        public const int InternalServiceError = 1;
    }
}
