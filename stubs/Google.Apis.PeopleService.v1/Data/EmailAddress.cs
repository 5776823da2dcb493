// Stands in for Google.Apis.PeopleService.v1.Data.EmailAddress.
using Newtonsoft.Json;

namespace Google.Apis.PeopleService.v1.Data
{
    public class EmailAddress
    {
        [JsonProperty("value")]
        public virtual string Value { get; set; }
    }
}
