// Stand-in for ZENMETRA.Common.Utils.Serialization (outside platform code); hands on to Newtonsoft.Json.
using Newtonsoft.Json;

namespace ZENMETRA.Common.Utils.Serialization
{
    public static class NSerializer
    {
        public static readonly NJsonSerializer JSONSimple = new NJsonSerializer();
    }

    public class NJsonSerializer
    {
        public string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        /// <summary>
        /// A DataTable is read from a JSON array of objects, one row each.
        /// </summary>
        public T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
