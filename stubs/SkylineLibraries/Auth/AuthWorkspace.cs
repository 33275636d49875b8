// Stand-in for the maker's MessageBus library, which no registry serves: only the members this
// project calls.
namespace NationalInstruments.Skyline.MessageBus.Auth
{
    /// <summary>
    /// A workspace as the user service describes it.
    /// </summary>
    public class AuthWorkspace
    {
        public AuthWorkspace(string id, string name, bool enabled, bool isDefault)
        {
            Id = id;
            Name = name;
            Enabled = enabled;
            IsDefault = isDefault;
        }

        public string Id { get; }

        public string Name { get; }

        public bool Enabled { get; }

        public bool IsDefault { get; }
    }
}
