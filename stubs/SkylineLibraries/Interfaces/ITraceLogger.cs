// Stand-in for the maker's MessageBus library, which no registry serves: only the members this
// project calls. The library's caller hands in the implementation.
namespace NationalInstruments.Skyline.MessageBus.Interfaces
{
    /// <summary>
    /// Where the clients write what they do and what goes wrong.
    /// </summary>
    public interface ITraceLogger
    {
        void Info(string message);

        void Error(string message);
    }
}
