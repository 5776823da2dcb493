// Stands in for Google.Apis.Calendar.v3.CalendarService: the Calendar v3 REST service on the served Google.Apis base.
using System.Collections.Generic;
using Google.Apis.Services;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService : BaseClientService
    {
        public CalendarService(Initializer initializer) : base(initializer)
        {
            // Unlike the library, this service exposes only these two resources.
            CalendarList = new CalendarListResource(this);
            Events = new EventsResource(this);
        }

        public override string Name => "calendar";

        public override string BaseUri => GetEffectiveUri(BaseUriOverride, "https://www.googleapis.com/calendar/v3/");

        public override string BasePath => "calendar/v3/";

        public override IList<string> Features => new string[0];

        public virtual CalendarListResource CalendarList { get; }

        public virtual EventsResource Events { get; }
    }
}
