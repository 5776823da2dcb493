// Stands in for Google.Apis.PeopleService.v1.Data.Name.
using Newtonsoft.Json;

namespace Google.Apis.PeopleService.v1.Data
{
    public class Name
    {
        [JsonProperty("displayName")]
        public virtual string DisplayName { get; set; }
    }
}
