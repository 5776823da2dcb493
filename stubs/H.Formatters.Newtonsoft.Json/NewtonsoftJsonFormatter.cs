// Stand-in for H.Formatters.Newtonsoft.Json (not served): turns pipe messages into UTF-8 JSON and back.
using System.Text;
using Newtonsoft.Json;

namespace H.Formatters
{
    /// <summary>
    /// Serializes pipe messages as UTF-8 JSON with Newtonsoft.Json.
    /// </summary>
    public class NewtonsoftJsonFormatter
    {
        public byte[] Serialize(object obj)
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(obj));
        }

        public T Deserialize<T>(byte[] bytes)
        {
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(bytes));
        }
    }
}
