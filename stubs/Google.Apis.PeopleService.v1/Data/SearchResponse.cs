// Stands in for Google.Apis.PeopleService.v1.Data.SearchResponse.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Google.Apis.PeopleService.v1.Data
{
    public class SearchResponse
    {
        [JsonProperty("results")]
        public virtual IList<SearchResult> Results { get; set; }
    }
}
