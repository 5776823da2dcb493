// Stands in for Google.Apis.PeopleService.v1.OtherContactsResource: searches the "other contacts" (GET v1/otherContacts:search).
using Google.Apis.Services;

namespace Google.Apis.PeopleService.v1
{
    public class OtherContactsResource
    {
        private readonly IClientService _service;

        public OtherContactsResource(IClientService service)
        {
            _service = service;
        }

        public virtual SearchRequest Search() => new SearchRequest(_service);

        public class SearchRequest : SearchRequestBase
        {
            public SearchRequest(IClientService service) : base(service)
            {
            }

            public override string MethodName => "search";

            public override string RestPath => "v1/otherContacts:search";
        }
    }
}
