// Stands in for Google.Apis.PeopleService.v1.PeopleResource: searches the saved contacts (GET v1/people:searchContacts).
using Google.Apis.Services;

namespace Google.Apis.PeopleService.v1
{
    public class PeopleResource
    {
        private readonly IClientService _service;

        public PeopleResource(IClientService service)
        {
            _service = service;
        }

        public virtual SearchContactsRequest SearchContacts() => new SearchContactsRequest(_service);

        public class SearchContactsRequest : SearchRequestBase
        {
            public SearchContactsRequest(IClientService service) : base(service)
            {
            }

            public override string MethodName => "searchContacts";

            public override string RestPath => "v1/people:searchContacts";
        }
    }
}
