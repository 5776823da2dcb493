// Stands in for Microsoft.Exchange.WebServices.Data.ExchangeService of the EWS Managed API (not served): only the members the room app calls.
using System;
using System.Net;

namespace Microsoft.Exchange.WebServices.Data
{
    /// <summary>
    /// A plain stand-in for the EWS client: it keeps the connection settings, but the SOAP calls
    /// to a mail server (autodiscover, find, resolve, bind, save, update, delete) are not part of
    /// this build and throw NotSupportedException, as an unreachable server would fail them.
    /// </summary>
    public class ExchangeService
    {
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

        public bool SendClientLatencies { get; set; }

        public ICredentials Credentials { get; set; }

        public Uri Url { get; set; }

        public void AutodiscoverUrl(string emailAddress, AutodiscoverRedirectionUrlValidationCallback validateRedirectionUrlCallback)
        {
            Unavailable("Autodiscover");
        }

        public NameResolutionCollection ResolveName(string nameToResolve, ResolveNameSearchLocation searchScope, bool returnContactDetails)
        {
            return Unavailable<NameResolutionCollection>("ResolveNames");
        }

        public FindItemsResults<Item> FindItems(WellKnownFolderName parentFolderName, string queryString, ItemView view)
        {
            return Unavailable<FindItemsResults<Item>>("FindItem");
        }

        public FindItemsResults<Item> FindItems(WellKnownFolderName parentFolderName, SearchFilter searchFilter, ItemView view)
        {
            return Unavailable<FindItemsResults<Item>>("FindItem");
        }

        public FindItemsResults<Appointment> FindAppointments(FolderId parentFolderId, CalendarView calendarView)
        {
            return Unavailable<FindItemsResults<Appointment>>("FindItem");
        }

        internal TItem BindToItem<TItem>(ItemId id, PropertySet propertySet) where TItem : Item
        {
            return Unavailable<TItem>("GetItem");
        }

        internal void Unavailable(string operation)
        {
            Unavailable<object>(operation);
        }

        private T Unavailable<T>(string operation)
        {
            throw new NotSupportedException($"EWS {operation} ({Url?.ToString() ?? "no server URL"}): Exchange Web Services calls are not part of this build.");
        }
    }
}
