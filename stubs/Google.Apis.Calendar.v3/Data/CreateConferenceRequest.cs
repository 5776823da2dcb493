// Stands in for Google.Apis.Calendar.v3.Data.CreateConferenceRequest.
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3.Data
{
    public class CreateConferenceRequest
    {
        [JsonProperty("requestId")]
        public virtual string RequestId { get; set; }

        [JsonProperty("conferenceSolutionKey")]
        public virtual ConferenceSolutionKey ConferenceSolutionKey { get; set; }
    }
}
