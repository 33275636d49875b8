// Stand-in for the maker's MessageBus library, which no registry serves: only the members this
// project calls.
using System;

namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// An error that carries one of the error codes beside its message.
    /// </summary>
    public class SkylineException : Exception
    {
        public SkylineException(string message, int code)
            : base(message)
        {
            Code = code;
        }

        public int Code { get; }
    }
}
