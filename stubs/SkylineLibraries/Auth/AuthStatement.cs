// Stand-in for the maker's MessageBus library, which no registry serves: only the members this
// project calls.
namespace NationalInstruments.Skyline.MessageBus.Auth
{
    /// <summary>
    /// Allows the actions on the resources of one workspace, or of all of them with "*".
    /// </summary>
    public class AuthStatement
    {
        public AuthStatement(string[] actions, string[] resources, string workspace)
        {
            Actions = actions;
            Resources = resources;
            Workspace = workspace;
        }

        public string[] Actions { get; }

        public string[] Resources { get; }

        public string Workspace { get; }
    }
}
