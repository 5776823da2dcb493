// Stands in for Google.Apis.PeopleService.v1.PeopleServiceService: the People v1 REST service on the served Google.Apis base.
using System.Collections.Generic;
using Google.Apis.Services;

namespace Google.Apis.PeopleService.v1
{
    public class PeopleServiceService : BaseClientService
    {
        public PeopleServiceService(Initializer initializer) : base(initializer)
        {
            OtherContacts = new OtherContactsResource(this);
            People = new PeopleResource(this);
        }

        public override string Name => "people";

        public override string BaseUri => GetEffectiveUri(BaseUriOverride, "https://people.googleapis.com/");

        public override string BasePath => "";

        public override IList<string> Features => new string[0];

        public virtual OtherContactsResource OtherContacts { get; }

        public virtual PeopleResource People { get; }
    }
}
