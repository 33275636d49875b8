// Stand-in for the maker's SkylineUtilities library, which no registry serves: only the members
// this project calls, over Newtonsoft.Json.
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace NationalInstruments.Skyline.SkylineUtilities.Http
{
    /// <summary>
    /// Reads and writes the services' JSON; enums are written by name, and a malformed text or an
    /// unknown enum name throws a JsonException.
    /// </summary>
    public static class HttpUtility
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            Converters = { new StringEnumConverter() }
        };

        public static string SerializeObject(object value)
        {
            return JsonConvert.SerializeObject(value, Settings);
        }

        public static T DeserializeObject<T>(string value)
        {
            return JsonConvert.DeserializeObject<T>(value, Settings);
        }
    }
}
