/*
 * Wraps an Exchange Web Services connection and turns Exchange, Google Calendar and Microsoft
 * Graph calendar data into RoomAppointment objects. A caller picks a server version with an
 * Initialize overload, then SetConnection or ConnectToService attaches credentials and a service
 * URL; meeting create, update, delete and GetRoomAppointments all run through that
 * ExchangeService. Every reading path passes each appointment to FillAppointementJoinUrl, which
 * chooses a join URL from known conference systems, then from AvCustomPattern, and extracts a
 * Webex password. The Google and Microsoft loaders finish in FilterByDateAndMeetingUrl.
 * Construction and Dispose both clear the static UserDataSingleton.UserData shared by all
 * instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Exchange.WebServices.Data;
using Galvitia.State.Data;
using Galvitia.State.Enum;
using DynamicData;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Threading;
using System.Net;
using System.Net.Http;
using System.Web;
using Galvitia.Service.Helper;
using Google.Apis.Calendar.v3.Data;
using Galvitia.Microsoft;
using System.Threading.Tasks;
using Galvitia.Core;

namespace Galvitia.Service
{
    /// <summary>
    /// A simple class that allowd to communicate with Microsoft Exchange.
    /// </summary>
    public class RmsManagerService : IDisposable
    {
        /// <summary>
        /// Holds the last RMS user token handed in. GetRoomAppointments and both Microsoft loaders
        /// overwrite it on every call, an empty string included, whereas FillAppointementJoinUrl
        /// replaces it only with a non-empty token.
        /// </summary>
        private string _UserTokenRms = string.Empty;
        /// <summary>
        /// Leaves ExchangeService null, so one of the Initialize overloads has to run before any
        /// connect or meeting call. A null pattern list becomes an empty list, so AvCustomPattern
        /// is not null after construction.
        /// </summary>
        public RmsManagerService(List<AvCustomPattern> customPattern = null, bool bypassCertificates = false)
        {
            this.ServerMode = ServerMode.Undefined;
            // UserDataSingleton.UserData is static, so creating any instance clears the user data
            // for every other instance in the process as well.
            UserDataSingleton.UserData = null;
            // CertificateCallbackHandler.Initialize is called only when bypassCertificates is
            // true; with the default false nothing certificate-related is set up here.
            if (bypassCertificates)
            {
                CertificateCallbackHandler.Initialize(false);
            }

            AvCustomPattern = customPattern ?? new List<AvCustomPattern>();
        }

        /// <summary>
        /// Drops the references to the service and the account and clears the shared static user
        /// data; afterwards ExchangeVersion and every Exchange call fail until Initialize and a
        /// connect run again.
        /// </summary>
        public void Dispose()
        {
            ExchangeService = null;
            ServiceAccount = null;
            UserDataSingleton.UserData = null;
        }

        /// <summary>
        /// Gets current list of custom pattrens
        /// </summary>
        public List<AvCustomPattern> AvCustomPattern { get; private set; }

        /// <summary>
        /// Gets current server mode.
        /// </summary>
        public ServerMode ServerMode { get; set; }

        /// <summary>
        /// Account whose credentials and ServiceUrl SetConnection uses; ConnectToService writes an
        /// autodiscovered URL back onto it, so connecting again with it skips autodiscover.
        /// </summary>
        public UserDataSingleton ServiceAccount { get; private set; }

        /// <summary>
        /// Gets current exchange service version.
        /// </summary>
        public ExchangeVersion ExchangeVersion => ExchangeService.RequestedServerVersion;

        /// <summary>
        /// Gets value that represents exchange service.
        /// </summary>
        public ExchangeService ExchangeService { get; private set; }

        /// <summary>
        /// Initalizes connection before creating a new connection.
        /// </summary>
        public void Initialize()
        {
            // Default overload: Exchange2016 as the requested version and the machine's local time
            // zone for appointment times. Each Initialize call builds a fresh ExchangeService,
            // discarding any credentials, URL or trace settings a previous connect set.
            this.ExchangeService =
                new ExchangeService(ExchangeVersion.Exchange2016, TimeZoneInfo.Local);
        }

        /// <summary>
        /// Initalizes connection before creating a new connection.
        /// </summary>
        /// <param name="requestedServerVersion"></param>
        public void Initialize(ExchangeVersion requestedServerVersion)
        {
            this.ExchangeService = new ExchangeService(requestedServerVersion, TimeZoneInfo.Local);
        }

        /// <summary>
        /// Initalizes connection before creating a new connection.
        /// </summary>
        /// <param name="requestedServerVersion"></param>
        /// <param name="timeZone"></param>
        public void Initialize(ExchangeVersion requestedServerVersion, TimeZoneInfo timeZone)
        {
            this.ExchangeService = new ExchangeService(requestedServerVersion, timeZone);
        }

        /// <summary>
        /// Initialize connection before creating a new connection.
        /// </summary>
        /// <param name="requestedServerVersion"></param>
        /// <param name="timeZone"></param>
        /// <param name="customPattern"></param>
        public void Initialize(ExchangeVersion requestedServerVersion, TimeZoneInfo timeZone, List<AvCustomPattern> customPattern)
        {
            this.ExchangeService = new ExchangeService(requestedServerVersion, timeZone);
            // Replaces the custom pattern list; null becomes empty, matching the constructor, so
            // the pattern loop in FillAppointementJoinUrl can iterate without a null check.
            AvCustomPattern = customPattern ?? new List<AvCustomPattern>();
        }

        /// <summary>
        /// Basic validation that our exchange service will only work with HTTPS protocol.
        /// This method can be changed to custom implementation acording to bussines application.
        /// In case of returning false from this method, failling callback will be invoked and connection will be terminated.
        /// </summary>
        /// <param name="redirectionUrl">Current Url for redirection</param>
        /// <returns>True if redirection is valid, else false.</returns>
        internal bool RedirectionUrlValidationCallback(string redirectionUrl)
        {
            bool result = false;

            var redirectionUri = new Uri(redirectionUrl);
            if (redirectionUri.Scheme == "https")
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Connects to Exchange using ServiceAccount and starts autodiscover service.
        /// </summary>
        /// <param name="serviceAccount">Auth account used to autodiscover service</param>
        /// <param name="listener"></param>
        internal void ConnectToService(UserDataSingleton serviceAccount, ITraceListener listener = null)
        {
            // ExchangeService is set only by Initialize, so calling this first gives this explicit
            // exception instead of a null reference further down.
            if (this.ExchangeService == null) { throw new Exception("ServiceManager not initialized. Please call .Initialize() method."); }
            if (listener != null)
            {
                this.ExchangeService.TraceListener = listener;
                // Casting long.MaxValue sets every bit of the TraceFlags mask, so all trace
                // categories go to the listener. Tracing is switched on only when a listener is
                // passed; otherwise the service keeps its existing trace settings.
                this.ExchangeService.TraceFlags = (TraceFlags)long.MaxValue;
                this.ExchangeService.TraceEnabled = true;
            }

            this.ExchangeService.UseDefaultCredentials = false;
            this.ExchangeService.ReturnClientRequestId = true;
            // A new GUID per connect lets the request ids sent to the server, which are returned
            // because ReturnClientRequestId is true, be tied to this connection.
            this.ExchangeService.ClientRequestId = Guid.NewGuid().ToString();
            this.ExchangeService.SendClientLatencies = true;

            // A null or whitespace domain builds a two-part credential; otherwise the domain is
            // passed as the third part, e.g. user "svc" with domain "CORP" gives a credential for
            // CORP\svc.
            if (string.IsNullOrWhiteSpace(serviceAccount.DomainName))
            {
                this.ExchangeService.Credentials = new NetworkCredential(serviceAccount.UserName, serviceAccount.Password);
            }
            else
            {
                this.ExchangeService.Credentials = new NetworkCredential(serviceAccount.UserName, serviceAccount.Password, serviceAccount.DomainName);
            }

            // With no stored ServiceUrl, autodiscover runs on the user name as an email address
            // and each redirect it meets is checked by RedirectionUrlValidationCallback. The URL
            // found is saved on the account, so the next connect with the same account sets Url
            // directly.
            if (serviceAccount.ServiceUrl == null)
            {
                this.ExchangeService.AutodiscoverUrl(serviceAccount.UserName, RedirectionUrlValidationCallback);
                serviceAccount.ServiceUrl = this.ExchangeService.Url;
            }
            else
            {
                this.ExchangeService.Url = serviceAccount.ServiceUrl;
            }
        }

        /// <summary>
        /// Shortcut for creating service (exchange) account
        /// </summary>
        /// <param name="serviceAccountUsername"></param>
        /// <param name="serviceAccountPassword"></param>
        /// <param name="serviceAccountDomainName"></param>
        /// <param name="exchangeServiceUrl"></param>
        public void SetConnection(string serviceAccountUsername, string serviceAccountPassword, string serviceAccountDomainName, Uri exchangeServiceUrl = null)
        {
            // The account comes from UserDataSingleton.GetUserData; an explicit URL given here is
            // stored on it before connecting, which makes ConnectToService skip autodiscover.
            this.ServiceAccount = UserDataSingleton.GetUserData(serviceAccountUsername, serviceAccountPassword, serviceAccountDomainName);
            if (exchangeServiceUrl != null)
            {
                this.ServiceAccount.ServiceUrl = exchangeServiceUrl;
            }

            // Throws if Initialize was not called first. ServerMode becomes OnPremises only after
            // the connect returns, so a failed connect leaves the mode unchanged.
            this.ConnectToService(this.ServiceAccount);

            this.ServerMode = ServerMode.OnPremises;
        }

        /// <summary>
        /// Create outlook appointment.
        /// </summary>
        /// <param name="subject">The appointment subject</param>
        /// <param name="body">The appointment body</param>
        /// <param name="startTime">The Start time of the appointment</param>
        /// <param name="endTime">The End time of the appointment</param>
        /// <param name="roomAccount">The room account</param>
        /// <param name="requiredAttendees">The requried attendees</param>
        /// <param name="optionalAttendees">The payload optional attendees</param>
        /// <param name="isOnlineMeeting">Is online appointment</param>
        /// <returns></returns>
        public Appointment TryCreateMeeting(string subject, string body, DateTime startTime, DateTime endTime, string roomAccount, bool isOnlineMeeting, List<string> requiredAttendees = null, List<string> optionalAttendees = null)
        {
            // Builds the appointment on the current ExchangeService, so Initialize and a connect
            // must have run. The room account becomes a required attendee and the item is saved
            // into the room's own calendar, with invitations sent to all attendees and a copy
            // kept.
            Appointment appointment = new Appointment(this.ExchangeService);
            try
            {

                appointment.Subject = subject;
                appointment.Start = startTime;
                appointment.End = endTime;
                // A null or empty body leaves Body unset rather than sending an empty text body.
                if (!string.IsNullOrEmpty(body))
                {
                    appointment.Body = new MessageBody(BodyType.Text, body);
                }


                // The room is appended to requiredAttendees itself, so a list passed in by the
                // caller grows by one entry; with no list a new one holds just the room.
                if (requiredAttendees == null)
                {
                    requiredAttendees = new List<string>();

                }
                requiredAttendees.Add(roomAccount);

                if (requiredAttendees != null && requiredAttendees.Count > 0)
                {
                    foreach (var atendee in requiredAttendees)
                    {
                        appointment.RequiredAttendees.Add(atendee);
                    }
                }

                if (optionalAttendees != null && optionalAttendees.Count > 0)
                {

                    foreach (var atendee in optionalAttendees)
                    {
                        appointment.OptionalAttendees.Add(atendee);
                    }
                }
                SendInvitationsMode sendinvitaitonMode = SendInvitationsMode.SendToAllAndSaveCopy;
                // A FolderId with a mailbox targets the room's Calendar folder rather than the
                // connected account's, so the account needs access to that mailbox for Save to
                // succeed.
                var room = new FolderId(WellKnownFolderName.Calendar, roomAccount);
                appointment.Save(room, sendinvitaitonMode);
                // Re-reads the saved item by its new Id, loading only Subject, to confirm it is
                // retrievable before returning it; a null result is turned into an exception.
                if (Appointment.Bind(this.ExchangeService, appointment.Id, new global::Microsoft.Exchange.WebServices.Data.PropertySet(ItemSchema.Subject)) is null)
                {
                    throw new Exception("Cannot retrieve created meeting");
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the one above, is rethrown as a plain Exception whose
                // message is "Create Meeting Fail " followed by the original exception's full
                // text; the original is not attached as InnerException.
                throw new Exception("Create Meeting Fail " + ex);
            }

            return appointment;
        }

        /// <summary>
        /// Update the properties of an appointment in the store.
        /// </summary>
        /// <param name="appointmentId">Appoitment Id</param>
        /// <param name="subject">The appointment subject</param>
        /// <param name="body">The message body</param>
        /// <param name="startTime">The Start time of the appointment</param>
        /// <param name="endTime">The End time of the appointment</param>
        /// <param name="location">The meeting location</param>
        /// <returns></returns>
        public bool TryUpdateMeeting(string appointmentId, string subject = null, string body = null, DateTime? startTime = null, DateTime? endTime = null, string location = null)
        {
            try
            {
                // Returns true on success and otherwise throws; it never returns false. Both
                // checks here throw inside the try, so their messages come back wrapped in "Update
                // Meeting fail ".
                if (string.IsNullOrEmpty(appointmentId))
                {
                    throw new Exception("AppointmentId is required");
                }

                // Subject and body count as changes only when non-empty, but location counts
                // whenever it is not null: location "" alone passes this check and clears the
                // location, while subject "" alone is rejected as "Nothing to change".
                if (string.IsNullOrEmpty(subject) && string.IsNullOrEmpty(body) && startTime == null && endTime == null && location == null)
                {
                    throw new Exception("Nothing to change");
                }

                // IsMeeting is loaded because the notification mode chosen below depends on it.
                Appointment appointment = Appointment.Bind(this.ExchangeService, appointmentId, new PropertySet(
                                                                                                                AppointmentSchema.Subject,
                                                                                                                AppointmentSchema.Body,
                                                                                                                AppointmentSchema.Start,
                                                                                                                AppointmentSchema.End,
                                                                                                                AppointmentSchema.IsMeeting));

                if (!string.IsNullOrEmpty(subject))
                {
                    appointment.Subject = subject;
                }

                if (!string.IsNullOrEmpty(body))
                {
                    appointment.Body = body;
                }

                if (startTime.HasValue)
                {
                    appointment.Start = startTime.Value;
                }

                if (endTime.HasValue)
                {
                    appointment.End = endTime.Value;
                }

                if (location != null)
                {
                    appointment.Location = location;
                }

                // A meeting notifies its attendees of the change and keeps a copy; an appointment
                // with IsMeeting false is updated without sending anything. AlwaysOverwrite makes
                // these values replace any server-side changes made since the bind.
                var sendMode = appointment.IsMeeting ? SendInvitationsOrCancellationsMode.SendToAllAndSaveCopy : SendInvitationsOrCancellationsMode.SendToNone;
                appointment.Update(ConflictResolutionMode.AlwaysOverwrite, sendMode);

                return true;
            }
            catch (Exception ex)
            {
                // As in TryCreateMeeting, the cause survives only as text inside the message of a
                // new Exception.
                throw new Exception("Update Meeting fail " + ex);
            }
        }

        /// <summary>
        /// Delete outlook appointment.
        /// </summary>
        /// <param name="appointmentId">Appoitment Id</param>
        /// <returns></returns>
        public bool TryDeleteMeeting(string appointmentId)
        {
            try
            {
                if (string.IsNullOrEmpty(appointmentId))
                {
                    throw new Exception("AppointmentId is required");
                }

                // An empty PropertySet loads only the item's Id, which is all Delete needs.
                // MoveToDeletedItems moves the item to Deleted Items instead of removing it
                // permanently.
                Appointment appointment = Appointment.Bind(this.ExchangeService, appointmentId, new PropertySet());

                appointment.Delete(DeleteMode.MoveToDeletedItems);
                return true;
            }
            catch (Exception ex)
            {

                // Failures, a missing id included, are rethrown with the message prefix "Delete
                // Meeting Fail ".
                throw new Exception("Delete Meeting Fail " + ex);
            }
        }

        /// <summary>
        /// Creates an IList<RoomAppointment> using the targeted room email.
        /// </summary>
        /// <param name="targetMailBox">The room account</param>
        /// <param name="startDate">The filter startdate</param>
        /// <param name="endDate">The filter enddate</param>
        /// <param name="maxItemsReturned">The filter max items returned</param>
        /// <param name="userTokenRms"></param>
        /// <returns></returns>
        public IList<RoomAppointment> GetRoomAppointments(string targetMailBox, DateTime startDate, DateTime endDate, int? maxItemsReturned = null, string userTokenRms = "")
        {
            IList<RoomAppointment> results = new List<RoomAppointment>();
            // Stored even when empty, replacing any earlier token.
            _UserTokenRms = userTokenRms;


            Mailbox mailBox = new Mailbox(targetMailBox);
            if (mailBox is null)
            {
                return results;
            }

            FolderId calendarFolderId = new FolderId(WellKnownFolderName.Calendar, mailBox);
            if (calendarFolderId is null)
            {
                return results;
            }

            CalendarView calendarView;

            // A CalendarView expands recurring series into single occurrences, so each occurrence
            // in the range becomes its own RoomAppointment; maxItemsReturned caps how many come
            // back.
            if (maxItemsReturned != null)
            {
                calendarView = new CalendarView(startDate, endDate, maxItemsReturned.Value);
            }
            else
            {
                calendarView = new CalendarView(startDate, endDate);
            }


            // Only these properties come back from FindAppointments; attendees and body are loaded
            // per appointment by the Bind further down.
            calendarView.PropertySet = new PropertySet(
                 ItemSchema.Subject,
                AppointmentSchema.Location,
                AppointmentSchema.ICalUid,
                ItemSchema.ConversationId,
                ItemSchema.Id,
                AppointmentSchema.ICalDateTimeStamp,
                ItemSchema.ParentFolderId,
                ItemSchema.Size,
                ItemSchema.DateTimeSent,

                AppointmentSchema.Start,
                AppointmentSchema.End,
                AppointmentSchema.TimeZone,
                AppointmentSchema.Duration,

                ItemSchema.Culture,
                AppointmentSchema.Organizer,

                AppointmentSchema.IsAllDayEvent,
                AppointmentSchema.IsRecurring,
                AppointmentSchema.IsMeeting,
                AppointmentSchema.IsOnlineMeeting,
                AppointmentSchema.JoinOnlineMeetingUrl
                );

            // One FindAppointments call for the room's calendar; each result then costs further
            // calls below: a name resolution for the organizer, a Bind for attendees and body, and
            // for other organizers up to two mailbox searches plus a Bind.
            FindItemsResults<Appointment> appointments = this.ExchangeService.FindAppointments(calendarFolderId, calendarView);

            foreach (Appointment nextAppointment in appointments)
            {
                // Tags each result as coming from Exchange.
                var roomAppointment = new RoomAppointment() { CalendarProvider = CalendarProviderType.Exchange };

                object item;

                // Each property is copied only when it was returned and is non-null, so a missing
                // value leaves the RoomAppointment default instead of throwing from the typed
                // getter.
                if (nextAppointment.TryGetProperty(AppointmentSchema.Location, out item) && item != null)
                {
                    roomAppointment.Location = nextAppointment.Location;
                }

                if (nextAppointment.TryGetProperty(AppointmentSchema.ICalUid, out item) && item != null)
                {
                    roomAppointment.ICalUid = nextAppointment.ICalUid;
                }

                if (nextAppointment.TryGetProperty(ItemSchema.ConversationId, out item) && item != null)
                {
                    // Ids are kept as UniqueId strings; ConversationId is later passed to
                    // GetDetailsByOrganizer as the conversation to search for.
                    roomAppointment.ConversationId = nextAppointment.ConversationId.UniqueId;
                }

                if (nextAppointment.TryGetProperty(ItemSchema.Id, out item) && item != null)
                {
                    roomAppointment.Id = nextAppointment.Id.UniqueId;
                }

                if (nextAppointment.TryGetProperty(AppointmentSchema.ICalDateTimeStamp, out item) && item != null)
                {
                    roomAppointment.ICalDateTimeStamp = nextAppointment.ICalDateTimeStamp;
                }

                if (nextAppointment.TryGetProperty(ItemSchema.ParentFolderId, out item) && item != null)
                {
                    roomAppointment.ParentFolderId = nextAppointment.ParentFolderId.UniqueId;
                }

                if (nextAppointment.TryGetProperty(ItemSchema.Subject, out item) && item != null)
                {
                    roomAppointment.Subject = item.ToString();
                }

                if (nextAppointment.TryGetProperty(AppointmentSchema.Start, out item) && item != null)
                {
                    roomAppointment.Start = nextAppointment.Start;
                }

                if (nextAppointment.TryGetProperty(AppointmentSchema.End, out item) && item != null)
                {
                    roomAppointment.End = nextAppointment.End;
                }

                if (nextAppointment.TryGetProperty(AppointmentSchema.TimeZone, out item) && item != null)
                {
                    roomAppointment.TimeZone = nextAppointment.TimeZone;
                }

                if (nextAppointment.TryGetProperty(AppointmentSchema.Duration, out item) && item != null)
                {
                    roomAppointment.Duration = nextAppointment.Duration;
                }


                if (nextAppointment.TryGetProperty(ItemSchema.Culture, out item) && item != null)
                {
                    roomAppointment.Culture = nextAppointment.Culture;
                }

                NameResolutionCollection nameResolutions = null;

                // The organizer address is resolved against the directory first, then contacts,
                // with contact details returned; the first resolution supplies name and address,
                // and no resolution falls back to the values on the appointment. Without an
                // organizer property, Organizer stays null and the body lookup below is skipped.
                if (nextAppointment.TryGetProperty(AppointmentSchema.Organizer, out item) && item != null)
                {
                    nameResolutions = this.ExchangeService.ResolveName(nextAppointment.Organizer.Address, ResolveNameSearchLocation.DirectoryThenContacts, true);
                    if (nameResolutions.Count > 0)
                    {
                        roomAppointment.Organizer = new MeetingRequestPerson() { FullName = nameResolutions[0].Contact.DisplayName, Email = nameResolutions[0].Mailbox.Address };
                    }
                    else
                    {
                        roomAppointment.Organizer = new MeetingRequestPerson() { FullName = nextAppointment.Organizer.Name, Email = nextAppointment.Organizer.Address };
                    }
                }

                if (nextAppointment.TryGetProperty(AppointmentSchema.IsAllDayEvent, out item) && item != null)
                {
                    roomAppointment.IsAllDayEvent = nextAppointment.IsAllDayEvent;
                }

                if (nextAppointment.TryGetProperty(AppointmentSchema.IsRecurring, out item) && item != null)
                {
                    roomAppointment.IsRecurring = nextAppointment.IsRecurring;
                }

                if (nextAppointment.TryGetProperty(AppointmentSchema.IsMeeting, out item) && item != null)
                {
                    roomAppointment.IsMeeting = nextAppointment.IsMeeting;
                }

                if (nextAppointment.TryGetProperty(AppointmentSchema.IsOnlineMeeting, out item) && item != null)
                {
                    roomAppointment.IsOnlineMeeting = nextAppointment.IsOnlineMeeting;
                }

                if (nextAppointment.TryGetProperty(AppointmentSchema.JoinOnlineMeetingUrl, out item) && item != null)
                {
                    roomAppointment.JoinOnlineMeetingUrl = nextAppointment.JoinOnlineMeetingUrl;

                }

                // A second read of the same item, this time with attendees, body, attachments and
                // IsCancelled; RequestedBodyType Text makes Body come back as plain text, which
                // URL and password extraction scan.
                Appointment fullAppointment = Appointment.Bind(this.ExchangeService, nextAppointment.Id, new PropertySet(BasePropertySet.FirstClassProperties, AppointmentSchema.RequiredAttendees, AppointmentSchema.OptionalAttendees, ItemSchema.Body, ItemSchema.TextBody, AppointmentSchema.NormalizedBody, ItemSchema.HasAttachments, ItemSchema.Attachments, AppointmentSchema.IsCancelled) { RequestedBodyType = BodyType.Text });
                List<MeetingRequestParticipant> participants = new List<MeetingRequestParticipant>();
                // Required attendees are listed first, then optional ones, with IsOptional telling
                // them apart.
                foreach (Attendee attendee in fullAppointment.RequiredAttendees)
                {
                    participants.Add(new MeetingRequestParticipant() { FullName = attendee.Name, Email = attendee.Address, IsOptional = false });
                }
                foreach (Attendee attendee in fullAppointment.OptionalAttendees)
                {
                    participants.Add(new MeetingRequestParticipant() { FullName = attendee.Name, Email = attendee.Address, IsOptional = true });
                }

                roomAppointment.Participants = participants;
                roomAppointment.IsCancelled = fullAppointment.IsCancelled;

                // Body and attachment details are set only when an organizer is known. If the
                // organizer is the room mailbox itself, compared case-insensitively, the room's
                // own copy supplies them; otherwise the message sent by the organizer is searched
                // for in the connected account's folders.
                if (roomAppointment.Organizer != null)
                {
                    if (string.Equals(roomAppointment.Organizer.Email, targetMailBox, StringComparison.OrdinalIgnoreCase))
                    {
                        roomAppointment.BodyText = fullAppointment.Body;
                        roomAppointment.HasAttachments = fullAppointment.HasAttachments;
                        roomAppointment.AttachmentsItemId = fullAppointment.Id.UniqueId;
                    }
                    else
                    {
                        var detailsByOrganizer = GetDetailsByOrganizer(roomAppointment.Organizer.Email, nextAppointment.DateTimeSent, nextAppointment.Subject, roomAppointment.ConversationId);
                        if (detailsByOrganizer != null)
                        {
                            // A null Item1 means no message was found in either folder, so the
                            // room copy's TextBody is used and HasAttachments and
                            // AttachmentsItemId keep their defaults. When a message is found, its
                            // id, text and attachment flag are used, so AttachmentsItemId then
                            // points at that message, not at the calendar item.
                            if (detailsByOrganizer.Item1 is null)
                            {
                                roomAppointment.BodyText = fullAppointment.TextBody;
                            }
                            else
                            {
                                roomAppointment.AttachmentsItemId = detailsByOrganizer.Item1.UniqueId;
                                roomAppointment.BodyText = detailsByOrganizer.Item2;
                                roomAppointment.HasAttachments = detailsByOrganizer.Item3;
                            }
                        }
                    }
                }

                // Runs after BodyText is settled because the join URL and password are extracted
                // from it.
                this.FillAppointementJoinUrl(roomAppointment);

                results.Add(roomAppointment);
            }

            return results;
        }

        /// <summary>
        /// Looks for the organizer's message in the connected account's Inbox and, only if none is
        /// found there, in Sent Items, matching both sender and conversation. Returns (message id,
        /// text body, has attachments); when nothing matches the result is (null, null, false),
        /// never a null Tuple.
        /// </summary>
        private Tuple<ItemId, string, bool> GetDetailsByOrganizer(string meetingOrganizerEmailAddress, DateTime dateTimeSent, string subject, string conversationId)
        {
            var organizerEmail = new EmailAddress(meetingOrganizerEmailAddress);
            //Prepare searching on the Inbox, For the Messages with the attributes l keep in SearchFilter
            var organizerFilterByFrom = new SearchFilter.IsEqualTo(EmailMessageSchema.From, organizerEmail);
            var organizerFilterByConversationId = new SearchFilter.IsEqualTo(ItemSchema.ConversationId, conversationId);
            var organizerFilterCollection = new SearchFilter.SearchFilterCollection(LogicalOperator.And, organizerFilterByFrom, organizerFilterByConversationId);
            // Shallow traversal searches only the folder itself, not subfolders; at most 10
            // matches are fetched, sorted oldest-sent first, so FirstOrDefault picks the earliest
            // sent match.
            ItemView organizerViewByDateTimeSent = new ItemView(10)
            {
                PropertySet = new PropertySet(
                    ItemSchema.Id,
                    ItemSchema.DateTimeSent,
                    ItemSchema.Subject,
                    ItemSchema.Size,
                    ItemSchema.ConversationId),
                Traversal = ItemTraversal.Shallow
            };
            organizerViewByDateTimeSent.OrderBy.Add(ItemSchema.DateTimeSent, SortDirection.Ascending);
            var organizerFindResults = this.ExchangeService.FindItems(WellKnownFolderName.Inbox, organizerFilterCollection, organizerViewByDateTimeSent);

            //specify the properties to retrieve with the result
            PropertySet organizerItemPropertySet = new PropertySet(ItemSchema.ConversationId, ItemSchema.HasAttachments, ItemSchema.TextBody, ItemSchema.Body);
            ItemId id = null;
            string textBody = null;
            bool hasAttachments = false;
            // The search result carries only the listed properties, so a separate Bind loads
            // TextBody and HasAttachments for the chosen message.
            var firstOrganizerMessage = organizerFindResults.FirstOrDefault();
            if (firstOrganizerMessage != null)
            {
                var detailedMessage = Item.Bind(ExchangeService, firstOrganizerMessage.Id, organizerItemPropertySet);
                id = firstOrganizerMessage.Id;
                textBody = detailedMessage.TextBody;
                hasAttachments = detailedMessage.HasAttachments;
            }
            else
            {
                // Same sender-and-conversation filter and view, now against Sent Items.
                organizerFilterCollection = new SearchFilter.SearchFilterCollection(LogicalOperator.And, organizerFilterByFrom, organizerFilterByConversationId);
                organizerFindResults = this.ExchangeService.FindItems(WellKnownFolderName.SentItems, organizerFilterCollection, organizerViewByDateTimeSent);
                firstOrganizerMessage = organizerFindResults.FirstOrDefault();
                if (firstOrganizerMessage != null)
                {
                    var detailedMessage = Item.Bind(ExchangeService, firstOrganizerMessage.Id, organizerItemPropertySet);
                    id = firstOrganizerMessage.Id;
                    textBody = detailedMessage.TextBody;
                    hasAttachments = detailedMessage.HasAttachments;
                }
            }

            return new Tuple<ItemId, string, bool>(id, textBody, hasAttachments);
        }

        /// <summary>
        /// Picks the join URL and conference type for an appointment and, when a URL is set, its
        /// password. Candidates are gathered in a fixed order: URLs in BodyText, then the existing
        /// JoinOnlineMeetingUrl, then URLs in Location. Known systems are tried first and custom
        /// patterns only when none matches; if nothing matches, a JoinOnlineMeetingUrl already on
        /// the appointment is kept.
        /// </summary>
        public void FillAppointementJoinUrl(RoomAppointment appointment, string token = "")
        {
            if (!string.IsNullOrEmpty(token))
            {
                _UserTokenRms = token;
            }


            // A null or blank BodyText yields an empty list rather than null, so the additions
            // below always have a list to extend.
            var deribedFilters = ExtractUrlsFromText(appointment.BodyText);

            if (!string.IsNullOrEmpty(appointment.JoinOnlineMeetingUrl))
            {
                deribedFilters.Add(appointment.JoinOnlineMeetingUrl);
            }

            if (!string.IsNullOrEmpty(appointment.Location))
            {
                var deribedUrls = ExtractUrlsFromText(appointment.Location);
                deribedFilters.AddRange(deribedUrls);
            }

            // BodyUrls receives the combined list itself, so it also holds the existing join URL
            // and any Location URLs, not only URLs from the body.
            appointment.BodyUrls = deribedFilters;

            bool matchFilter = false;

            // Outer loop over candidates, inner over known systems: the first candidate that
            // matches any system wins, even if a later candidate matches a system with a lower
            // index. Because body URLs come first, a recognised body link takes precedence over
            // the provider's own join URL.
            foreach (var deribedFilter in deribedFilters)
            {
                // Only entries 0 to 20 of JoinOnlineTypes.ConferenceSystems are read by index, so
                // that list has to hold at least 21 entries; any entry beyond index 20 is not
                // tried here.
                for (int i = 0; i < 21; i++)
                {
                    var hostUrl = JoinOnlineTypes.ConferenceSystems[i].HostUrl;
                    var type = JoinOnlineTypes.ConferenceSystems[i].Description.ToLowerInvariant();
                    var regex = JoinOnlineTypes.ConferenceSystems[i].HostUrlRegex;
                    // An entry with a regex is matched only by that regex, case-insensitively, and
                    // its host URL is ignored; an entry without one matches when the host URL
                    // occurs anywhere in the candidate. Only the host test excludes candidates
                    // ending in .png or .jpg.
                    if (!string.IsNullOrEmpty(regex))
                    {
                        //Regex matching
                        var r = new Regex(regex, RegexOptions.IgnoreCase);
                        if (r.IsMatch(deribedFilter))
                        {
                            appointment.JoinOnlineMeetingUrl = deribedFilter;
                            appointment.JoinOnlineType = JoinOnlineTypes.ConferenceSystems[i].Type;
                            matchFilter = true;
                            break;
                        }
                    }
                    else
                    if (deribedFilter.IndexOf(hostUrl, StringComparison.InvariantCultureIgnoreCase) >= 0 &&
                         !deribedFilter.EndsWith(".png", StringComparison.OrdinalIgnoreCase) &&
                         !deribedFilter.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                        )
                    {
                        // Example: a candidate ending in "/logo.png" that contains a system's host
                        // fails the host test, and the next system is tried.
                        appointment.JoinOnlineMeetingUrl = deribedFilter;
                        appointment.JoinOnlineType = JoinOnlineTypes.ConferenceSystems[i].Type;
                        matchFilter = true;
                        break;
                    }

                }

                // Ends the candidate loop after the first match, since the inner break only leaves
                // the system loop.
                if (matchFilter)
                {
                    break;
                }
            }



            if (!matchFilter)
            {
                // Runs only when no known system matched. For each candidate in order, patterns
                // are tried in list order, and the first matching candidate and pattern pair sets
                // URL and type.
                foreach (string avFilter in deribedFilters.ToList())
                {
                    foreach (AvCustomPattern item in this.AvCustomPattern)
                    {
                        // The pattern's Type string is looked up by enum name or description; an
                        // unknown type still lets the pattern match but sets JoinOnlineType to
                        // NotSet.
                        ConferenceSystemType type = GetMappedType(item.Type);

                        // Mode is compared lower-cased with null read as empty, so "EndsWith",
                        // "endwith" and "endswith" take the suffix branch, "Regex" takes the regex
                        // branch, and any other or missing mode falls to the substring test.
                        switch ((item.Mode ?? string.Empty).ToLowerInvariant())
                        {
                            case "endwith":
                            case "endswith":
                                {
                                    if (avFilter.EndsWith(item.Value, StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        appointment.JoinOnlineMeetingUrl = avFilter;
                                        appointment.JoinOnlineType = type;
                                        matchFilter = true;
                                    }
                                    break;
                                }
                            case "regex":
                                {
                                    // item.Value is compiled as a case-insensitive regular
                                    // expression; an invalid pattern throws out of this method.
                                    // The Google and Microsoft loaders record that exception in
                                    // appointment.Error, while GetRoomAppointments lets it reach
                                    // its caller.
                                    Regex r = new Regex(item.Value, RegexOptions.IgnoreCase | RegexOptions.Compiled);
                                    if (r.IsMatch(avFilter))
                                    {
                                        appointment.JoinOnlineMeetingUrl = avFilter;

                                        appointment.JoinOnlineType = type;
                                        matchFilter = true;
                                    }
                                    break;
                                }
                            default:
                                {
                                    // As with the host test above, a substring match is ignored
                                    // for candidates ending in .png or .jpg; the suffix and regex
                                    // modes have no such exclusion.
                                    if (avFilter.IndexOf(item.Value, StringComparison.InvariantCultureIgnoreCase) >= 0 &&
                                         !avFilter.EndsWith(".png", StringComparison.OrdinalIgnoreCase) &&
                                         !avFilter.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                                        )
                                    {
                                        appointment.JoinOnlineMeetingUrl = avFilter;
                                        appointment.JoinOnlineType = type;
                                        matchFilter = true;
                                    }
                                    break;
                                }
                        }

                        if (matchFilter)
                        {
                            break;
                        }
                    }

                    if (matchFilter)
                    {
                        break;
                    }
                }
            }

            // Runs for any join URL, whether set by the matching above or carried over from the
            // provider; only Webex yields a password.
            if (!string.IsNullOrEmpty(appointment.JoinOnlineMeetingUrl))
            {
                appointment.JoinPassword = ExtractPasswordFromBody(appointment.BodyText, appointment.JoinOnlineMeetingUrl, appointment.JoinOnlineType);
            }

        }

        /// <summary>
        /// Reads a Webex password from the body text after the join URL, by line position. Any
        /// failure along the way, such as a null body, a URL absent from the body or too few lines,
        /// is caught, logged at debug level and gives null; other conference types return null
        /// directly.
        /// </summary>
        private string ExtractPasswordFromBody(string bodyText, string joinUrl, ConferenceSystemType conferenceType)
        {
            string password = null;

            if (conferenceType == ConferenceSystemType.Webex)
            {
                try
                {
                    // part runs from the first occurrence of the join URL to the end of the body;
                    // IndexOf gives -1 when the URL is absent, and Substring then throws into the
                    // catch.
                    var mlinkbegin = bodyText.IndexOf(joinUrl);
                    var part = bodyText.Substring(mlinkbegin, bodyText.Length - mlinkbegin);

                    //Check if its in a Tabel
                    string passwordLine;
                    // A part containing "<tbody>" is treated as an HTML table: tags and &nbsp; are
                    // removed, the text is split on \n, and lines beginning with \r, which are the
                    // empty lines of CRLF text, are dropped.
                    if (part.Contains("<tbody>", StringComparison.OrdinalIgnoreCase))
                    {
                        //Remove all Html Tags
                        var nonHtmlParts = Regex.Replace(part, "<.*?>", string.Empty);
                        //Remove all empty Rows
                        var newLineSplit = nonHtmlParts
                            .Replace("&nbsp;", string.Empty)
                            .Split(new[] { "\n" }, StringSplitOptions.None)
                            .Where(x => !x.StartsWith("\r"))
                            .ToArray();

                        if (newLineSplit.Length > 20)
                        {
                            passwordLine = newLineSplit[7].Trim();
                        }
                        else
                        {
                            passwordLine = newLineSplit[6].Trim();
                        }
                    }
                    else
                    {
                        // Outside a table the line at index 3 is used, counting the URL's own line
                        // as index 0; fewer than four lines throw into the catch.
                        passwordLine = part.Split(new[] { "\n" }, StringSplitOptions.None)[3].Trim();
                    }
                    //Remove all Html Tags
                    var noHtml = Regex.Replace(passwordLine, "<.*?>", string.Empty);

                    // A line without ':' leaves the password null; otherwise the value after the
                    // colon is taken.
                    if (noHtml.Contains(":"))
                    {
                        //check is there is a new line sign 
                        if (noHtml.Contains(Environment.NewLine))
                        {
                            // Text before the first newline is kept, and the value starts two
                            // characters after the colon, skipping the colon and one space.
                            // Example: "Password: Ab12" has ':' at index 8, so the result starts
                            // at 10 and is "Ab12".
                            var newLinePart = noHtml.Split(new[] { Environment.NewLine }, StringSplitOptions.None)[0].Trim();
                            int index = newLinePart.IndexOf(':') + 2;
                            password = newLinePart.Substring(index, newLinePart.Length - index);

                        }
                        else
                        {
                            // Without a newline the third space-separated token is taken. Example:
                            // "Meeting password: Ab12" gives "Ab12", while "Password: Ab12" has
                            // only two tokens, throws into the catch and leaves the password null.
                            password = noHtml.Split(' ')[2].Trim();
                        }
                    }


                }
                catch (Exception)
                {
                    Logger.Debug($"RmsManager - ExtractPasswordFromBody from conference type {conferenceType} - password could not be found");
                }


            }
            else
            {
                password = null;
            }
            return password;
        }

        /// <summary>
        /// Returns every http, https or ftp URL found in the text, in order of appearance, each
        /// passed through ParseSafeLink; null or blank text returns an empty list.
        /// </summary>
        public IList<string> ExtractUrlsFromText(string textValue)
        {
            var urls = new List<string>();
            if (!string.IsNullOrWhiteSpace(textValue))
            {
                Regex urlMatcher = new Regex(@"(http|ftp|https):\/\/(?:www\.|(?!www))[a-zA-Z0-9][a-zA-Z0-9-]+[a-zA-Z0-9]\.[^\s<>]{2,}", RegexOptions.IgnoreCase | RegexOptions.Compiled);

                foreach (Match item in urlMatcher.Matches(textValue))
                {
                    var url = ParseSafeLink(item.Value); ;
                    // Google Calendar and Google Calendar support links are dropped after
                    // unwrapping, so they never become join URL candidates.
                    if (!url.StartsWith(@"https://www.google.com/calendar") && !url.StartsWith(@"https://support.google.com/calendar"))
                    {
                        urls.Add(url);
                    }
                }

            }

            return urls;
        }
        /// <summary>
        /// Unwraps links that carry their target in a "url" query parameter. A string that is
        /// already a well-formed absolute URI is returned unchanged; anything else is cleaned and
        /// parsed, and any exception returns the string in its current state.
        /// </summary>
        private string ParseSafeLink(string url)
        {
            try
            {
                if (Uri.IsWellFormedUriString(url, UriKind.Absolute))
                {
                    return url;
                }
                else
                {
                    // Surrounding double quotes, then single quotes, are trimmed and "&amp;"
                    // becomes "&", so an HTML-escaped query such as "?a=1&amp;url=x" splits into
                    // separate parameters.
                    url = url.Trim(new char[] { '"' }).Trim(new char[] { '\'' }).Replace("&amp;", "&");
                    Uri uri = new Uri(url);
                    // Only a parameter named exactly "url" is unwrapped, since AllKeys.Contains
                    // compares case-sensitively; without it the cleaned string is returned.
                    var nameValCol = uri.ParseQueryString();
                    if (nameValCol.AllKeys.Contains("url"))
                    {
                        var embeddedUrl = nameValCol["url"];
                        if (Uri.IsWellFormedUriString(embeddedUrl, UriKind.Absolute))
                        {
                            return embeddedUrl;
                        }
                        else
                        {
                            var embededUrlString = embeddedUrl.Replace(@"/_#/", "");
                            return uri.Scheme + @"://" + uri.Host + "/" + embededUrlString;
                        }
                    }
                    else
                    {
                        return url;
                    }

                }
            }
            catch
            {
                // The cleaned value is returned here when the failure came after the trimming and
                // &amp; replacement, since url was reassigned.
                return url;
            }
        }

        /// <summary>
        /// Compares the text with each conference system's Type enum name and Description, ignoring
        /// case, and returns the first match's Type, or NotSet when none matches.
        /// </summary>
        private ConferenceSystemType GetMappedType(string type)
        {
            var conferenceType = JoinOnlineTypes.ConferenceSystems.FirstOrDefault(f =>
                        f.Type.ToString().Equals(type, StringComparison.OrdinalIgnoreCase) ||
                        f.Description.Equals(type, StringComparison.OrdinalIgnoreCase));

            if (conferenceType == null)
            {
                return ConferenceSystemType.NotSet;
            }
            return conferenceType.Type;
        }

        /// <summary>
        /// Runs synchronously: converts every event in events.Items, then filters by date and Id.
        /// roomName and roomEmail are used only to name the organizer.
        /// </summary>
        public IList<RoomAppointment> ParseGoogleAppointmentsAsync(string roomName, string roomEmail, DateTime startDateBegin, DateTime startDateEnd, Events events, string userTokenRms = "")
        {
            var appointments = new List<RoomAppointment>();

            foreach (var item in events.Items)
            {
                var appointment = new RoomAppointment() { CalendarProvider = CalendarProviderType.Google };

                try
                {


                    this.ConvertGoogleEventToRoomAppointment(roomName, roomEmail, appointment, item);
                    this.FillAppointementJoinUrl(appointment, userTokenRms);
                }
                catch (Exception ex)
                {
                    // A failed conversion or URL lookup is kept in Error and the partial
                    // appointment is still added; if it failed before Start was set, Start stays
                    // at DateTime's default and the date filter drops it for any range starting
                    // later.
                    appointment.Error = ex;
                }

                appointments.Add(appointment);
            }

            return FilterByDateAndMeetingUrl(startDateBegin, startDateEnd, appointments);
        }

        /// <summary>
        /// Maps one Google event onto the shared RoomAppointment fields; Id and ConversationId both
        /// take the event Id.
        /// </summary>
        private void ConvertGoogleEventToRoomAppointment(string roomName, string roomEmail, RoomAppointment appointment, Event item)
        {
            appointment.Subject = item.Summary;
            appointment.Location = item.Location;

            // Timed events carry DateTime; all-day events carry only a Date string, which
            // DateTime.Parse turns into midnight of that day.
            appointment.Start = item.Start.DateTime ?? DateTime.Parse(item.Start.Date);
            appointment.End = item.End.DateTime ?? DateTime.Parse(item.End.Date);
            // All-day is inferred from a midnight start, so a timed event that starts at exactly
            // 00:00:00 is also marked all-day.
            appointment.IsAllDayEvent = appointment.Start.TimeOfDay.TotalSeconds == 0;
            appointment.Id = item.Id;
            // The first conference entry point's Uri is preferred, and HangoutLink is used when
            // ConferenceData or its EntryPoints is null; IsOnlineMeeting simply follows whether a
            // URL was found.
            appointment.JoinOnlineMeetingUrl = item.ConferenceData?.EntryPoints?.FirstOrDefault().Uri ?? item.HangoutLink;
            appointment.IsOnlineMeeting = !string.IsNullOrEmpty(appointment.JoinOnlineMeetingUrl);
            // The organizer's name falls back to roomName when the event has no display name and
            // the organizer email equals roomEmail exactly (case-sensitive), and otherwise to the
            // email itself.
            appointment.Organizer = new MeetingRequestPerson()
            {
                Email = item.Organizer.Email,
                FullName = item.Organizer.DisplayName ?? (item.Organizer.Email == roomEmail ? roomName : item.Organizer.Email)
            };
            // Participants stays null for an event without attendees, and IsOptional is not set on
            // this path.
            appointment.Participants = item.Attendees?.Select(a => new MeetingRequestParticipant() { FullName = a.DisplayName, Email = a.Email }).ToList();
            appointment.ConversationId = item.Id;
            // Google redirect wrappers are removed before URL extraction sees the text; a null
            // description becomes an empty string.
            appointment.BodyText = CleanDescription(item.Description);
        }

        /// <summary>
        /// Replaces each Google redirect link in the description with the target encoded inside it,
        /// looping until no redirect prefix remains.
        /// </summary>
        private string CleanDescription(string description)
        {
            if (description == null)
            {
                return string.Empty;
            }

            const string googleRedirectUrl = "https://www.google.com/url?q=";
            while (description.Contains(googleRedirectUrl))
            {
                var completeUrl = TakeFirstCompleteUrl(description, googleRedirectUrl);
                var encodedUrl = ExtractEncodedUrl(completeUrl);
                description = description.Replace(completeUrl, encodedUrl);
            }

            return description;
        }

        /// <summary>
        /// Returns the link from its start up to, not including, the first space, '&lt;' or '&gt;'
        /// after it, or to the end of the text. IndexOf gives -1 for a missing character, and the i
        /// &gt; 0 filter keeps those out of the minimum.
        /// </summary>
        private string TakeFirstCompleteUrl(string description, string googleUrl)
        {
            var begin = description.IndexOf(googleUrl);
            var end = new[]
            {
                description.IndexOf(' ', begin),
                description.IndexOf('<', begin),
                description.IndexOf('>', begin),
                description.Length
            }.Where(i => i > 0).Min();
            var substring = description.Substring(begin, end - begin);
            return substring;
        }

        /// <summary>
        /// Keeps only the part before the first '&amp;', URL-decodes it and returns everything
        /// after "url?q=", so Google's own trailing parameters are discarded; an '&amp;' inside the
        /// target survives only when it was percent-encoded.
        /// </summary>
        private static string ExtractEncodedUrl(string completeUrl)
        {
            var splitted = completeUrl.Split('&');
            var uri = splitted.FirstOrDefault();
            var decodedUri = HttpUtility.UrlDecode(uri);
            var startOfUrl = "url?q=";
            int startIndex = decodedUri.IndexOf(startOfUrl) + startOfUrl.Length;
            var encodedUrl = decodedUri
                .Substring(startIndex, decodedUri.Length - startIndex);
            return encodedUrl;
        }

        /// <summary>
        /// Keeps appointments whose Start lies within startDateBegin to startDateEnd, both ends
        /// inclusive, then one per Id; groups come out in order of each Id's first occurrence.
        /// </summary>
        private static IList<RoomAppointment> FilterByDateAndMeetingUrl(DateTime startDateBegin, DateTime startDateEnd, List<RoomAppointment> appointments)
        {
            return appointments
                .Where(a => a.Start >= startDateBegin && a.Start <= startDateEnd)
                .GroupBy(a => a.Id)
                .Select(a =>
                {
                    // Within a group the first entry with a non-blank join URL wins, otherwise the
                    // first entry. Example: two entries with Id "A", the first without URL and the
                    // second with one, leave only the second. Appointments with a null Id form one
                    // group and are reduced to a single entry.
                    var withConferenceEnum = a.Where(f => !string.IsNullOrWhiteSpace(f.JoinOnlineMeetingUrl));
                    if (withConferenceEnum.Any())
                    {
                        return withConferenceEnum.First();
                    }
                    else
                    {
                        return a.FirstOrDefault();
                    }
                })
                .ToList();
        }

        /// <summary>
        /// Loads event batches for the range through the given MicrosoftManager, honouring the
        /// cancellation token, converts them and filters by date and Id. The RMS token is stored
        /// even when empty.
        /// </summary>
        public async Task<IList<RoomAppointment>> GetRoomAppointmentsAsync(MicrosoftManager calendarManager, DateTime startDateBegin, DateTime startDateEnd, string userTokenRms = "", CancellationToken cancelToken = default)
        {
            this._UserTokenRms = userTokenRms;
            var appointments = new List<RoomAppointment>();

            var batch = await calendarManager.GetEventsAsync(startDateBegin, startDateEnd, cancelToken);
            ParseOfficeCalendar(userTokenRms, appointments, batch);

            return FilterByDateAndMeetingUrl(startDateBegin, startDateEnd, appointments);
        }

        /// <summary>
        /// Batch overload: each item's Event is converted, and when the batch holds messages the
        /// first message's conversation id and body replace those taken from the event before join
        /// URL extraction. CalendarProvider is not set on this path.
        /// </summary>
        private void ParseOfficeCalendar(string userTokenRms, List<RoomAppointment> appointments, IList<Galvitia.Microsoft.Data.EventBatch> batch)
        {
            foreach (var item in batch)
            {
                var appointment = new RoomAppointment();
                try
                {
                    this.ConvertMicrosoftEventToRoomAppointment(appointment, item.Event);

                    if (item.Messages != null && item.Messages.Any())
                    {
                        appointment.ConversationId = item.Messages.First().ConversationId;
                        appointment.BodyText = item.Messages.First().Body.Content;
                    }

                    this.FillAppointementJoinUrl(appointment, userTokenRms);
                }
                catch (Exception ex)
                {
                    appointment.Error = ex;
                }

                appointments.Add(appointment);
            }
        }

        /// <summary>
        /// Overload for Graph events, used by GetPersonalAppointmentsAsync; items are tagged as
        /// Microsoft and failures are kept in Error, as in the batch overload.
        /// </summary>
        private void ParseOfficeCalendar(string userTokenRms, List<RoomAppointment> appointments, IList<global::Microsoft.Graph.Event> events)
        {
            foreach (var item in events)
            {
                var appointment = new RoomAppointment() { CalendarProvider = CalendarProviderType.Microsoft };
                try
                {
                    this.ConvertMicrosoftEventToRoomAppointment(appointment, item);
                    this.FillAppointementJoinUrl(appointment, userTokenRms);
                }
                catch (Exception ex)
                {
                    appointment.Error = ex;
                }

                appointments.Add(appointment);
            }
        }

        /// <summary>
        /// An event without Location, Organizer, Attendees or Body raises an exception here, which
        /// the calling overload stores in Error.
        /// </summary>
        private void ConvertMicrosoftEventToRoomAppointment(RoomAppointment appointment, global::Microsoft.Graph.Event item)
        {
            appointment.Subject = item.Subject;
            appointment.Location = item.Location.DisplayName;
            // The start and end strings are parsed, then converted with ToLocalTime; a parsed
            // value with no offset has Kind Unspecified, which ToLocalTime treats as UTC, so 09:00
            // is read as 09:00 UTC and shifted to the machine's zone.
            appointment.Start = DateTime.Parse(item.Start.DateTime).ToLocalTime();
            appointment.End = DateTime.Parse(item.End.DateTime).ToLocalTime();
            appointment.IsAllDayEvent = item.IsAllDay.GetValueOrDefault();
            appointment.Id = item.Id;
            appointment.IsOnlineMeeting = item.IsOnlineMeeting.GetValueOrDefault();
            // The OnlineMeeting object's JoinUrl is used whenever that object exists, even if its
            // JoinUrl is null; OnlineMeetingUrl is used only when OnlineMeeting is null.
            appointment.JoinOnlineMeetingUrl = item.OnlineMeeting != null ? item.OnlineMeeting.JoinUrl : item.OnlineMeetingUrl;
            appointment.Organizer = new MeetingRequestPerson()
            {
                Email = item.Organizer.EmailAddress.Address,
                FullName = item.Organizer.EmailAddress.Name
            };
            // Required and optional attendees are not told apart on this path; IsOptional is not
            // set.
            appointment.Participants = item.Attendees.Select(a => new MeetingRequestParticipant() { FullName = a.EmailAddress.Name, Email = a.EmailAddress.Address }).ToList();
            appointment.ConversationId = item.Id;
            appointment.BodyText = item.Body.Content;
        }

        /// <summary>
        /// Same flow as GetRoomAppointmentsAsync, but events are fetched with the user's access
        /// token and come back as Graph events, so no message body is merged in.
        /// </summary>
        public async Task<IList<RoomAppointment>> GetPersonalAppointmentsAsync(MicrosoftManager calendarManager, DateTime startDateBegin, DateTime startDateEnd, string userAccessToken, string userTokenRms = "", CancellationToken cancelToken = default)
        {
            this._UserTokenRms = userTokenRms;
            var appointments = new List<RoomAppointment>();

            var events = await calendarManager.GetEventsAsync(startDateBegin, startDateEnd, userAccessToken, cancelToken);
            ParseOfficeCalendar(userTokenRms, appointments, events);

            return FilterByDateAndMeetingUrl(startDateBegin, startDateEnd, appointments);
        }
    }
}
