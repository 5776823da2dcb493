// Stands in for Google.Apis.PeopleService.v1.Data.Person: the names and addresses the contact search reads.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Google.Apis.PeopleService.v1.Data
{
    public class Person
    {
        [JsonProperty("names")]
        public virtual IList<Name> Names { get; set; }

        [JsonProperty("emailAddresses")]
        public virtual IList<EmailAddress> EmailAddresses { get; set; }
    }
}
