// Stand-in for the maker's MessageBus library, which no registry serves: only the members this
// project calls.
namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// Holds either a result or the error that stopped it.
    /// </summary>
    public class ResultTuple<T>
    {
        public ResultTuple(T result)
        {
            Result = result;
        }

        public ResultTuple(Error error)
        {
            Error = error;
        }

        public T Result { get; }

        public Error Error { get; }

        public bool HasError => Error != null;
    }
}
