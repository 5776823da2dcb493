// Stands in for Google.Apis.Calendar.v3.Data.EntryPoint.
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3.Data
{
    public class EntryPoint
    {
        [JsonProperty("uri")]
        public virtual string Uri { get; set; }
    }
}
