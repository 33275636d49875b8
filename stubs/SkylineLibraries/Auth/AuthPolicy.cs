// Stand-in for the maker's MessageBus library, which no registry serves: only the members this
// project calls.
namespace NationalInstruments.Skyline.MessageBus.Auth
{
    /// <summary>
    /// The statements that together say what a session key may do.
    /// </summary>
    public class AuthPolicy
    {
        public AuthPolicy(AuthStatement[] statements)
        {
            Statements = statements;
        }

        public AuthStatement[] Statements { get; }
    }
}
