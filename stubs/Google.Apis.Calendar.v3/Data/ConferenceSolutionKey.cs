// Stands in for Google.Apis.Calendar.v3.Data.ConferenceSolutionKey.
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3.Data
{
    public class ConferenceSolutionKey
    {
        [JsonProperty("type")]
        public virtual string Type { get; set; }
    }
}
