// Stands in for Google.Apis.Calendar.v3.CalendarListResource: lists the user's calendars (GET users/me/calendarList).
using Google.Apis.Requests;
using Google.Apis.Services;

namespace Google.Apis.Calendar.v3
{
    public class CalendarListResource
    {
        private readonly IClientService _service;

        public CalendarListResource(IClientService service)
        {
            _service = service;
        }

        public virtual ListRequest List()
        {
            return new ListRequest(_service);
        }

        /// <summary>
        /// Unlike the library's, this request has no pageToken.
        /// </summary>
        public class ListRequest : ClientServiceRequest<Data.CalendarList>
        {
            public ListRequest(IClientService service) : base(service)
            {
                InitParameters();
            }

            public override string MethodName => "list";

            public override string HttpMethod => "GET";

            public override string RestPath => "users/me/calendarList";
        }
    }
}
