// Stands in for Google.Apis.PeopleService.v1.Data.SearchResult.
using Newtonsoft.Json;

namespace Google.Apis.PeopleService.v1.Data
{
    public class SearchResult
    {
        [JsonProperty("person")]
        public virtual Person Person { get; set; }
    }
}
