// Stands in for Google.Apis.Calendar.v3.EventsResource: list, get, insert, update and delete of calendar events
// (calendars/{calendarId}/events) through the served Google.Apis request base.
using System;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Calendar.v3
{
    public class EventsResource
    {
        private readonly IClientService _service;

        public EventsResource(IClientService service)
        {
            _service = service;
        }

        public virtual ListRequest List(string calendarId) => new ListRequest(_service, calendarId);

        public virtual GetRequest Get(string calendarId, string eventId) => new GetRequest(_service, calendarId, eventId);

        public virtual InsertRequest Insert(Data.Event body, string calendarId) => new InsertRequest(_service, body, calendarId);

        public virtual UpdateRequest Update(Data.Event body, string calendarId, string eventId) => new UpdateRequest(_service, body, calendarId, eventId);

        public virtual DeleteRequest Delete(string calendarId, string eventId) => new DeleteRequest(_service, calendarId, eventId);

        /// <summary>
        /// Unlike the library's, there is no maxResults, pageToken or q, so each call reads only
        /// the first page.
        /// </summary>
        public class ListRequest : ClientServiceRequest<Data.Events>
        {
            public ListRequest(IClientService service, string calendarId) : base(service)
            {
                CalendarId = calendarId;
                InitParameters();
            }

            public enum OrderByEnum
            {
                [StringValue("startTime")] StartTime,
                [StringValue("updated")] Updated,
            }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public virtual string CalendarId { get; private set; }

            /// <summary>Sent as RFC 3339 with its offset.</summary>
            public virtual DateTime? TimeMin { get; set; }

            public virtual DateTime? TimeMax { get; set; }

            [RequestParameter("timeMin", RequestParameterType.Query)]
            public virtual string TimeMinRaw => Format(TimeMin);

            [RequestParameter("timeMax", RequestParameterType.Query)]
            public virtual string TimeMaxRaw => Format(TimeMax);

            [RequestParameter("showDeleted", RequestParameterType.Query)]
            public virtual bool? ShowDeleted { get; set; }

            [RequestParameter("singleEvents", RequestParameterType.Query)]
            public virtual bool? SingleEvents { get; set; }

            [RequestParameter("orderBy", RequestParameterType.Query)]
            public virtual OrderByEnum? OrderBy { get; set; }

            public override string MethodName => "list";

            public override string HttpMethod => "GET";

            public override string RestPath => "calendars/{calendarId}/events";

            protected override void InitParameters()
            {
                base.InitParameters();
                ParameterList.AddPath(RequestParameters, "calendarId");
                ParameterList.AddQuery(RequestParameters, "timeMin", "timeMax", "showDeleted", "singleEvents", "orderBy");
            }

            private static string Format(DateTime? value) => value.HasValue ? new DateTimeOffset(value.Value).ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz") : null;
        }

        public class GetRequest : ClientServiceRequest<Data.Event>
        {
            public GetRequest(IClientService service, string calendarId, string eventId) : base(service)
            {
                CalendarId = calendarId;
                EventId = eventId;
                InitParameters();
            }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public virtual string CalendarId { get; private set; }

            [RequestParameter("eventId", RequestParameterType.Path)]
            public virtual string EventId { get; private set; }

            public override string MethodName => "get";

            public override string HttpMethod => "GET";

            public override string RestPath => "calendars/{calendarId}/events/{eventId}";

            protected override void InitParameters()
            {
                base.InitParameters();
                ParameterList.AddPath(RequestParameters, "calendarId", "eventId");
            }
        }

        public class InsertRequest : ClientServiceRequest<Data.Event>
        {
            private readonly Data.Event _body;

            public InsertRequest(IClientService service, Data.Event body, string calendarId) : base(service)
            {
                _body = body;
                CalendarId = calendarId;
                InitParameters();
            }

            public enum SendUpdatesEnum
            {
                [StringValue("all")] All,
                [StringValue("externalOnly")] ExternalOnly,
                [StringValue("none")] None,
            }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public virtual string CalendarId { get; private set; }

            [RequestParameter("conferenceDataVersion", RequestParameterType.Query)]
            public virtual int? ConferenceDataVersion { get; set; }

            [RequestParameter("sendUpdates", RequestParameterType.Query)]
            public virtual SendUpdatesEnum? SendUpdates { get; set; }

            public override string MethodName => "insert";

            public override string HttpMethod => "POST";

            public override string RestPath => "calendars/{calendarId}/events";

            protected override object GetBody() => _body;

            protected override void InitParameters()
            {
                base.InitParameters();
                ParameterList.AddPath(RequestParameters, "calendarId");
                ParameterList.AddQuery(RequestParameters, "conferenceDataVersion", "sendUpdates");
            }
        }

        public class UpdateRequest : ClientServiceRequest<Data.Event>
        {
            private readonly Data.Event _body;

            public UpdateRequest(IClientService service, Data.Event body, string calendarId, string eventId) : base(service)
            {
                _body = body;
                CalendarId = calendarId;
                EventId = eventId;
                InitParameters();
            }

            public enum SendUpdatesEnum
            {
                [StringValue("all")] All,
                [StringValue("externalOnly")] ExternalOnly,
                [StringValue("none")] None,
            }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public virtual string CalendarId { get; private set; }

            [RequestParameter("eventId", RequestParameterType.Path)]
            public virtual string EventId { get; private set; }

            [RequestParameter("conferenceDataVersion", RequestParameterType.Query)]
            public virtual int? ConferenceDataVersion { get; set; }

            [RequestParameter("sendUpdates", RequestParameterType.Query)]
            public virtual SendUpdatesEnum? SendUpdates { get; set; }

            public override string MethodName => "update";

            public override string HttpMethod => "PUT";

            public override string RestPath => "calendars/{calendarId}/events/{eventId}";

            protected override object GetBody() => _body;

            protected override void InitParameters()
            {
                base.InitParameters();
                ParameterList.AddPath(RequestParameters, "calendarId", "eventId");
                ParameterList.AddQuery(RequestParameters, "conferenceDataVersion", "sendUpdates");
            }
        }

        /// <summary>
        /// Unlike the library's, this request has no sendUpdates parameter.
        /// </summary>
        public class DeleteRequest : ClientServiceRequest<string>
        {
            public DeleteRequest(IClientService service, string calendarId, string eventId) : base(service)
            {
                CalendarId = calendarId;
                EventId = eventId;
                InitParameters();
            }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public virtual string CalendarId { get; private set; }

            [RequestParameter("eventId", RequestParameterType.Path)]
            public virtual string EventId { get; private set; }

            public override string MethodName => "delete";

            public override string HttpMethod => "DELETE";

            public override string RestPath => "calendars/{calendarId}/events/{eventId}";

            protected override void InitParameters()
            {
                base.InitParameters();
                ParameterList.AddPath(RequestParameters, "calendarId", "eventId");
            }
        }
    }
}
