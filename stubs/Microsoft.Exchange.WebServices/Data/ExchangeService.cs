// Stands in for Microsoft.Exchange.WebServices.Data.ExchangeService of the EWS Managed API (not served): only the members the room app calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    /// <summary>
    /// The EWS client: each call is one SOAP request of the published EWS schema (FindItem, GetItem,
    /// CreateItem, UpdateItem, DeleteItem, ResolveNames) posted to Url with Credentials, the
    /// requested server version and the service's time zone in the header. Times go out in UTC and
    /// come back in the service's time zone. An answer with ResponseClass Error (or a SOAP fault)
    /// throws ServiceResponseException; a failed connection throws the WebException. Autodiscover
    /// is not part of this client: without a Url it fails as an unreachable autodiscover service.
    /// </summary>
    public class ExchangeService
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace T = "http://schemas.microsoft.com/exchange/services/2006/types";
        private static readonly XNamespace M = "http://schemas.microsoft.com/exchange/services/2006/messages";

        static ExchangeService()
        {
            // The schema classes register their properties by element name when first touched.
            foreach (var schema in new[] { typeof(ItemSchema), typeof(AppointmentSchema), typeof(EmailMessageSchema) })
            {
                RuntimeHelpers.RunClassConstructor(schema.TypeHandle);
            }
        }

        public ExchangeService(ExchangeVersion requestedServerVersion, TimeZoneInfo timeZone)
        {
            RequestedServerVersion = requestedServerVersion;
            TimeZone = timeZone;
        }

        public ExchangeVersion RequestedServerVersion { get; }

        public TimeZoneInfo TimeZone { get; }

        public ITraceListener TraceListener { get; set; }

        public bool TraceEnabled { get; set; }

        public TraceFlags TraceFlags { get; set; }

        public bool UseDefaultCredentials { get; set; }

        public bool ReturnClientRequestId { get; set; }

        public string ClientRequestId { get; set; }

        /// <summary>
        /// This flag is never read in this stub. The library reports client latencies to the server
        /// when it is set.
        /// </summary>
        public bool SendClientLatencies { get; set; }

        public ICredentials Credentials { get; set; }

        public Uri Url { get; set; }

        /// <summary>
        /// Always throws, whatever the address or callback, unlike the library, which looks up the
        /// EWS URL by autodiscover.
        /// </summary>
        public void AutodiscoverUrl(string emailAddress, AutodiscoverRedirectionUrlValidationCallback validateRedirectionUrlCallback)
        {
            throw new NotSupportedException($"The Autodiscover service couldn't be located for {emailAddress}: this client has no autodiscover; set the EWS URL.");
        }

        /// <summary>
        /// The search scope argument is never sent. Every lookup searches the directory and then
        /// contacts, whatever the caller passes.
        /// </summary>
        public NameResolutionCollection ResolveName(string nameToResolve, ResolveNameSearchLocation searchScope, bool returnContactDetails)
        {
            // DirectoryThenContacts is called ActiveDirectoryContacts on the wire.
            var request = new XElement(M + "ResolveNames", new XAttribute("ReturnFullContactData", returnContactDetails), new XAttribute("SearchScope", "ActiveDirectoryContacts"),
                new XElement(M + "UnresolvedEntry", nameToResolve));
            try
            {
                return new NameResolutionCollection(Call(request).Elements(M + "ResolutionSet").Elements(T + "Resolution").Select(resolution => new NameResolution
                {
                    Mailbox = ReadMailbox(new EmailAddress(), resolution.Element(T + "Mailbox")),
                    Contact = resolution.Element(T + "Contact") is XElement contact ? new Contact { DisplayName = (string)contact.Element(T + "DisplayName") } : null
                }));
            }
            catch (ServiceResponseException ex) when (ex.ErrorCode == "ErrorNameResolutionNoResults")
            {
                return new NameResolutionCollection(Enumerable.Empty<NameResolution>());
            }
        }

        public FindItemsResults<Item> FindItems(WellKnownFolderName parentFolderName, string queryString, ItemView view)
        {
            return FindItems<Item>(new FolderId(parentFolderName, null), view.PropertySet, PageView(view), null, view, new XElement(M + "QueryString", queryString));
        }

        public FindItemsResults<Item> FindItems(WellKnownFolderName parentFolderName, SearchFilter searchFilter, ItemView view)
        {
            return FindItems<Item>(new FolderId(parentFolderName, null), view.PropertySet, PageView(view), new XElement(M + "Restriction", Filter(searchFilter)), view, null);
        }

        public FindItemsResults<Appointment> FindAppointments(FolderId parentFolderId, CalendarView calendarView)
        {
            var window = new XElement(M + "CalendarView", new XAttribute("StartDate", ToXml(calendarView.StartDate)), new XAttribute("EndDate", ToXml(calendarView.EndDate)),
                calendarView.MaxItemsReturned == null ? null : new XAttribute("MaxEntriesReturned", calendarView.MaxItemsReturned));
            return FindItems<Appointment>(parentFolderId, calendarView.PropertySet, window, null, null, null);
        }

        internal TItem BindToItem<TItem>(ItemId id, PropertySet propertySet) where TItem : Item
        {
            var answer = Call(new XElement(M + "GetItem", Shape(propertySet), new XElement(M + "ItemIds", Id(id))));
            return (TItem)ReadItem(answer.Element(M + "Items").Elements().First());
        }

        internal void CreateItem(Appointment appointment, FolderId folderId, SendInvitationsMode sendInvitationsMode)
        {
            var answer = Call(new XElement(M + "CreateItem", new XAttribute("SendMeetingInvitations", sendInvitationsMode),
                folderId == null ? null : new XElement(M + "SavedItemFolderId", Folder(folderId)),
                new XElement(M + "Items", new XElement(T + "CalendarItem", appointment.Changes(true).Select(change => Write(change.Key, change.Value))))));
            appointment.Load(ReadProperties(answer.Element(M + "Items").Elements().First()));
        }

        internal void UpdateItem(Appointment appointment, ConflictResolutionMode conflictResolutionMode, SendInvitationsOrCancellationsMode sendMode)
        {
            var updates = appointment.Changes(false).Select(change => new XElement(T + "SetItemField", Field(change.Key), new XElement(T + "CalendarItem", Write(change.Key, change.Value))));
            var answer = Call(new XElement(M + "UpdateItem", new XAttribute("ConflictResolution", conflictResolutionMode), new XAttribute("SendMeetingInvitationsOrCancellations", sendMode),
                new XElement(M + "ItemChanges", new XElement(T + "ItemChange", Id(appointment.Id), new XElement(T + "Updates", updates)))));
            appointment.Load(ReadProperties(answer.Element(M + "Items").Elements().First()));
        }

        internal void DeleteItem(ItemId id, DeleteMode deleteMode)
        {
            // A calendar item deleted without a cancellations mode sends cancellations to all, as the library does.
            Call(new XElement(M + "DeleteItem", new XAttribute("DeleteType", deleteMode), new XAttribute("SendMeetingCancellations", "SendToAllAndSaveCopy"),
                new XElement(M + "ItemIds", Id(id))));
        }

        private FindItemsResults<TItem> FindItems<TItem>(FolderId folderId, PropertySet propertySet, XElement view, XElement restriction, ItemView itemView, XElement queryString) where TItem : Item
        {
            var sortOrder = itemView?.OrderBy.Entries.Select(entry => new XElement(T + "FieldOrder", new XAttribute("Order", entry.Value), Field(entry.Key))).ToList();
            var answer = Call(new XElement(M + "FindItem", new XAttribute("Traversal", itemView?.Traversal ?? ItemTraversal.Shallow),
                Shape(propertySet ?? new PropertySet(BasePropertySet.FirstClassProperties)), view, restriction,
                sortOrder?.Count > 0 ? new XElement(M + "SortOrder", sortOrder) : null,
                new XElement(M + "ParentFolderIds", Folder(folderId)), queryString));
            return new FindItemsResults<TItem>(answer.Elements(M + "RootFolder").Elements(T + "Items").Elements().Select(ReadItem).Cast<TItem>());
        }

        private static XElement PageView(ItemView view)
        {
            // Every page here starts at offset 0 from the beginning, while the library sends the
            // view's own offset and base point.
            return new XElement(M + "IndexedPageItemView", new XAttribute("MaxEntriesReturned", view.PageSize), new XAttribute("Offset", 0), new XAttribute("BasePoint", "Beginning"));
        }

        private static XElement Shape(PropertySet propertySet)
        {
            return new XElement(M + "ItemShape", new XElement(T + "BaseShape", propertySet.BasePropertySet == null ? "IdOnly" : "AllProperties"),
                propertySet.RequestedBodyType == null ? null : new XElement(T + "BodyType", propertySet.RequestedBodyType),
                propertySet.AdditionalProperties.Count == 0 ? null : new XElement(T + "AdditionalProperties", propertySet.AdditionalProperties.Select(Field)));
        }

        private static XElement Field(PropertyDefinition propertyDefinition)
        {
            return new XElement(T + "FieldURI", new XAttribute("FieldURI", propertyDefinition.Uri));
        }

        private XElement Filter(SearchFilter searchFilter)
        {
            if (searchFilter is SearchFilter.SearchFilterCollection collection)
            {
                return new XElement(T + collection.LogicalOperator.ToString(), collection.SearchFilters.Select(Filter));
            }

            // Any filter other than a collection or an equality throws InvalidCastException here.
            // The library writes all of its filter kinds.
            var isEqualTo = (SearchFilter.IsEqualTo)searchFilter;
            var value = isEqualTo.Value is EmailAddress address ? address.Address : isEqualTo.Value is DateTime date ? ToXml(date) : Convert.ToString(isEqualTo.Value, CultureInfo.InvariantCulture);
            return new XElement(T + "IsEqualTo", Field(isEqualTo.PropertyDefinition), new XElement(T + "FieldURIOrConstant", new XElement(T + "Constant", new XAttribute("Value", value))));
        }

        private static XElement Folder(FolderId folderId)
        {
            if (folderId.UniqueId != null)
            {
                return new XElement(T + "FolderId", new XAttribute("Id", folderId.UniqueId));
            }

            return new XElement(T + "DistinguishedFolderId", new XAttribute("Id", folderId.FolderName.ToString().ToLowerInvariant()),
                folderId.Mailbox == null ? null : new XElement(T + "Mailbox", new XElement(T + "EmailAddress", folderId.Mailbox.Address)));
        }

        private static XElement Id(ItemId id)
        {
            return new XElement(T + "ItemId", new XAttribute("Id", id.UniqueId), id.ChangeKey == null ? null : new XAttribute("ChangeKey", id.ChangeKey));
        }

        private XElement Write(PropertyDefinition propertyDefinition, object value)
        {
            switch (value)
            {
                case DateTime date:
                    return new XElement(T + propertyDefinition.ElementName, ToXml(date));
                case MessageBody body:
                    return new XElement(T + propertyDefinition.ElementName, new XAttribute("BodyType", body.BodyType), body.Text);
                case AttendeeCollection attendees:
                    return new XElement(T + propertyDefinition.ElementName, attendees.Select(attendee => new XElement(T + "Attendee",
                        new XElement(T + "Mailbox", attendee.Name == null ? null : new XElement(T + "Name", attendee.Name), new XElement(T + "EmailAddress", attendee.Address)))));
                default:
                    return new XElement(T + propertyDefinition.ElementName, value);
            }
        }

        private Item ReadItem(XElement element)
        {
            var item = element.Name.LocalName == "CalendarItem" ? new Appointment(this) : new Item(this);
            item.Load(ReadProperties(element));
            return item;
        }

        private IEnumerable<KeyValuePair<PropertyDefinition, object>> ReadProperties(XElement element)
        {
            foreach (var child in element.Elements())
            {
                if (PropertyDefinition.ByElementName.TryGetValue(child.Name.LocalName, out var propertyDefinition))
                {
                    yield return new KeyValuePair<PropertyDefinition, object>(propertyDefinition, Read(child));
                }
            }
        }

        private object Read(XElement element)
        {
            switch (element.Name.LocalName)
            {
                case "ItemId":
                    return new ItemId((string)element.Attribute("Id"), (string)element.Attribute("ChangeKey"));
                case "ConversationId":
                    return new ConversationId((string)element.Attribute("Id"));
                case "ParentFolderId":
                    return new FolderId((string)element.Attribute("Id"));
                case "Body":
                    return new MessageBody((string)element.Attribute("BodyType") == "HTML" ? BodyType.HTML : BodyType.Text, element.Value);
                case "Organizer":
                case "From":
                    return ReadMailbox(new EmailAddress(), element.Element(T + "Mailbox"));
                case "RequiredAttendees":
                case "OptionalAttendees":
                    var attendees = new AttendeeCollection();
                    foreach (var attendee in element.Elements(T + "Attendee"))
                    {
                        ReadMailbox(attendees.Add(null), attendee.Element(T + "Mailbox"));
                    }
                    return attendees;
                case "Start":
                case "End":
                case "DateTimeSent":
                case "DateTimeStamp":
                    return TimeZoneInfo.ConvertTimeFromUtc(XmlConvert.ToDateTime(element.Value, XmlDateTimeSerializationMode.Utc), TimeZone);
                case "Duration":
                    return XmlConvert.ToTimeSpan(element.Value);
                case "HasAttachments":
                case "IsAllDayEvent":
                case "IsRecurring":
                case "IsMeeting":
                case "IsCancelled":
                case "IsOnlineMeeting":
                    return XmlConvert.ToBoolean(element.Value);
                // Every other property stays a string, so Size comes back as text here where the
                // library gives an int.
                default:
                    return element.Value;
            }
        }

        private static EmailAddress ReadMailbox(EmailAddress address, XElement mailbox)
        {
            address.Name = (string)mailbox?.Element(T + "Name");
            address.Address = (string)mailbox?.Element(T + "EmailAddress");
            return address;
        }

        /// <summary>
        /// A time without a kind is one of the service's time zone; EWS takes it in UTC.
        /// </summary>
        private string ToXml(DateTime date)
        {
            var utc = date.Kind == DateTimeKind.Unspecified ? TimeZoneInfo.ConvertTimeToUtc(date, TimeZone) : date.ToUniversalTime();
            return utc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Posts one operation and returns its (single) response message; an Error response class
        /// or a SOAP fault throws ServiceResponseException.
        /// </summary>
        private XElement Call(XElement operation)
        {
            var envelope = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XAttribute(XNamespace.Xmlns + "t", T), new XAttribute(XNamespace.Xmlns + "m", M),
                new XElement(Soap + "Header", new XElement(T + "RequestServerVersion", new XAttribute("Version", RequestedServerVersion)),
                    RequestedServerVersion == ExchangeVersion.Exchange2007_SP1 ? null : new XElement(T + "TimeZoneContext", new XElement(T + "TimeZoneDefinition", new XAttribute("Id", TimeZone.Id)))),
                new XElement(Soap + "Body", operation));
            var text = envelope.ToString(SaveOptions.DisableFormatting);
            Trace("EwsRequest", text);

            var request = (HttpWebRequest)WebRequest.Create(Url ?? throw new InvalidOperationException("The Url property on the ExchangeService object must be set."));
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.Accept = "text/xml";
            request.Credentials = UseDefaultCredentials ? CredentialCache.DefaultCredentials : Credentials;
            if (ClientRequestId != null)
            {
                request.Headers["client-request-id"] = ClientRequestId;
                request.Headers["return-client-request-id"] = ReturnClientRequestId.ToString().ToLowerInvariant();
            }
            var bytes = Encoding.UTF8.GetBytes(text);
            using (var stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }

            XDocument answer;
            try
            {
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    answer = XDocument.Parse(reader.ReadToEnd());
                }
            }
            catch (WebException ex) when (Fault(ex) is XElement fault)
            {
                throw new ServiceResponseException((string)fault.Descendants().FirstOrDefault(e => e.Name.LocalName == "ResponseCode"), (string)fault.Element("faultstring"), ex);
            }
            Trace("EwsResponse", answer.ToString());

            var message = answer.Descendants(M + "ResponseMessages").Elements().First();
            if ((string)message.Attribute("ResponseClass") == "Error")
            {
                throw new ServiceResponseException((string)message.Element(M + "ResponseCode"), (string)message.Element(M + "MessageText"));
            }
            return message;
        }

        private static XElement Fault(WebException ex)
        {
            try
            {
                using (var reader = new StreamReader(ex.Response.GetResponseStream()))
                {
                    return XDocument.Parse(reader.ReadToEnd()).Descendants(Soap + "Fault").FirstOrDefault();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void Trace(string traceType, string message)
        {
            // TraceFlags is never checked here, so with tracing on every request and response is
            // traced. The library traces only the kinds set in TraceFlags.
            if (TraceEnabled)
            {
                TraceListener?.Trace(traceType, message);
            }
        }
    }
}
