// Stand-in for the maker's MessageBus library, which no registry serves: only the members this
// project calls.
namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// An error code and its message, handed back in a ResultTuple instead of thrown.
    /// </summary>
    public class Error
    {
        public Error(int code, string message)
        {
            Code = code;
            Message = message;
        }

        public int Code { get; }

        public string Message { get; }
    }
}
