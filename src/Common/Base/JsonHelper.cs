/*
 * Thin wrappers over Newtonsoft.Json's JsonConvert with no settings passed; Global uses
 * DeserializeJsonToObject to read the components file.
 */
using Newtonsoft.Json;

namespace TALTALOR.Common.Base
{
    /// <summary>JSON text to objects and back (Newtonsoft.Json).</summary>
    public static class JsonHelper
    {
        public static T DeserializeJsonToObject<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static string SerializeObject(object value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }
}
