/*
 * Wraps an EWS ExchangeService connection for reading and changing room meetings. Initialize must
 * run first, because it creates the service whose version every other call reads. SetConnection,
 * or CreateAppointment when no account is set, then attaches credentials and a service URL, using
 * autodiscovery when none is given. The create, delete, modify and listing calls each open a
 * short-lived RmsManagerService with the constructor's account and Office 365 URL, not with the
 * account passed to SetConnection. A created meeting becomes a RoomAppointment: its loaded
 * properties are copied, the organizer is resolved, attendees and body text are loaded, and that
 * text is scanned for a known conference link.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Exchange.WebServices.Data;

using Newtonsoft.Json;

using Galvitia.Service.Helper;
using Galvitia.State.Data;
using Galvitia.State.Enum;

namespace Galvitia.Service
{
    public class ExchangeServiceManager : IDisposable
    {
        #region Private Field(s)

        /// <summary>
        /// Set only by the four-argument Initialize overload and passed on to every
        /// RmsManagerService; it stays null after the other overloads.
        /// </summary>
        private List<AvCustomPattern> _customPatterns;

        /// <summary>
        /// Constructor credentials used by every per-call RmsManagerService and by the lazy
        /// connection in CreateAppointment.
        /// </summary>
        private string _accountName;
        private string _accountPassword;

        /// <summary>
        /// Turned into a Uri on each use, so a malformed value throws only when an appointment
        /// method runs.
        /// </summary>
        private string _office365Url;

        private string _accountRoomName;
        private string _accountDomainName;

        #endregion

        #region Public Propert(ies)

        /// <summary>
        /// Starts as Undefined and becomes OnPremises only after SetConnection completes without
        /// throwing.
        /// </summary>
        public ServerMode ServerMode { get; set; }

        /// <summary>
        /// Filled by SetConnection, or lazily by CreateAppointment; ConvertToRoomAppointment
        /// compares the organizer against its UserName, so it must be set before a conversion runs.
        /// </summary>
        public UserDataSingleton ServiceAccount { get; private set; }

        /// <summary>
        /// Reads from ExchangeService, so it fails until one of the Initialize overloads has run.
        /// </summary>
        public ExchangeVersion ExchangeVersion => ExchangeService.RequestedServerVersion;

        public ExchangeService ExchangeService { get; private set; }

        #endregion

        #region Construction(s)

        /// <summary>
        /// Only stores the arguments; no connection is made here. It also clears the static
        /// UserDataSingleton.UserData, so building a new manager resets that shared value for every
        /// other user of it.
        /// </summary>
        public ExchangeServiceManager(string accountName, string accountPassword, string office365Url, string accountRoomName, string accountDomainName)
        {
            _accountName = accountName;
            _accountPassword = accountPassword;

            _office365Url = office365Url;

            _accountRoomName = accountRoomName;
            _accountDomainName = accountDomainName;

            ServerMode = ServerMode.Undefined;

            UserDataSingleton.UserData = null;
            CertificateCallbackHandler.Initialize(false);
        }

        #endregion

        #region Public Method(s)

        /// <summary>
        /// Defaults to Exchange 2016 and the machine's local time zone; calling any overload again
        /// replaces the service and drops its credentials and URL.
        /// </summary>
        public void Initialize()
        {
            ExchangeService = new ExchangeService(ExchangeVersion.Exchange2016, TimeZoneInfo.Local);
        }

        public void Initialize(ExchangeVersion requestedServerVersion)
        {
            ExchangeService = new ExchangeService(requestedServerVersion, TimeZoneInfo.Local);
        }

        public void Initialize(ExchangeVersion requestedServerVersion, TimeZoneInfo timeZone)
        {
            ExchangeService = new ExchangeService(requestedServerVersion, timeZone);
        }

        public void Initialize(ExchangeVersion requestedServerVersion, TimeZoneInfo timeZone, List<AvCustomPattern> customPattern)
        {
            _customPatterns = customPattern;

            ExchangeService = new ExchangeService(requestedServerVersion, timeZone);
        }

        /// <summary>
        /// Autodiscover redirection filter: only targets whose scheme is https are followed. Uri
        /// normalizes the scheme to lowercase, so a target written as HTTPS also passes. A string
        /// that cannot be parsed as a Uri throws instead of returning false.
        /// </summary>
        internal bool RedirectionUrlValidationCallback(string redirectionUrl)
        {
            var result = false;

            var redirectionUri = new Uri(redirectionUrl);
            if (redirectionUri.Scheme == "https")
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Throws if no Initialize overload has run. Tracing is switched on only when a listener is
        /// given, and then at full detail. A fresh client request id is created on every connect.
        /// </summary>
        internal void ConnectToService(UserDataSingleton serviceAccount, ITraceListener listener = null)
        {
            if (ExchangeService == null)
            {
                throw new Exception("ServiceManager not initialized. Please call .Initialize() method.");
            }

            if (listener != null)
            {
                ExchangeService.TraceListener = listener;
                ExchangeService.TraceEnabled = true;
                ExchangeService.TraceFlags = TraceFlags.All;
            }

            ExchangeService.UseDefaultCredentials = false;

            ExchangeService.ReturnClientRequestId = true;
            ExchangeService.ClientRequestId = Guid.NewGuid().ToString();
            ExchangeService.SendClientLatencies = true;

            // A blank domain means plain user and password credentials; otherwise the domain is
            // added to the credential.
            if (string.IsNullOrWhiteSpace(serviceAccount.DomainName))
            {
                ExchangeService.Credentials = new NetworkCredential(serviceAccount.UserName, serviceAccount.Password);
            }
            else
            {
                ExchangeService.Credentials = new NetworkCredential(serviceAccount.UserName, serviceAccount.Password, serviceAccount.DomainName);
            }

            // With no URL, autodiscovery runs from the user name, and the discovered URL is
            // written back onto the account object so later connects with the same object skip
            // discovery.
            if (serviceAccount.ServiceUrl == null)
            {
                ExchangeService.AutodiscoverUrl(serviceAccount.UserName, RedirectionUrlValidationCallback);
                serviceAccount.ServiceUrl = ExchangeService.Url;
            }
            else
            {
                ExchangeService.Url = serviceAccount.ServiceUrl;
            }
        }

        /// <summary>
        /// Copies the characters one at a time and overwrites each source character with a null
        /// character as it goes, then clears the builder. The caller's StringBuilder is therefore
        /// emptied, and the returned SecureString is read-only.
        /// </summary>
        public static SecureString ConvertToSecureString(StringBuilder password)
        {
            if (password == null)
            {
                throw new ArgumentNullException("Password");
            }

            var securePassword = new SecureString();

            for (var i = 0; i < password.Length; i++)
            {
                securePassword.AppendChar(password[i]);
                password[i] = '\0';
            }
            securePassword.MakeReadOnly();
            password.Clear();

            return securePassword;
        }

        /// <summary>
        /// An explicit URL overrides whatever ServiceUrl the account data already holds; without
        /// one, ConnectToService runs autodiscovery if that value is null.
        /// </summary>
        public void SetConnection(string serviceAccountUsername, string serviceAccountPassword, string serviceAccountDomainName, Uri exchangeServiceUrl = null)
        {
            ServiceAccount = UserDataSingleton.GetUserData(serviceAccountUsername, serviceAccountPassword, serviceAccountDomainName);
            if (exchangeServiceUrl != null)
            {
                ServiceAccount.ServiceUrl = exchangeServiceUrl;
            }
            ConnectToService(ServiceAccount);
            ServerMode = ServerMode.OnPremises;
        }

        /// <summary>
        /// The meeting is created through a separate RmsManagerService, but the result is read back
        /// through this manager's own ExchangeService. The Appointment returned by TryCreateMeeting
        /// must therefore carry an Id that this service can bind to.
        /// </summary>
        public RoomAppointment CreateAppointment(DateTime startDate, DateTime endDate, string roomAccount, string meetingTitle)
        {
            using (var rmsManagerService = new RmsManagerService(null, true))
            {
                // Inherits this manager's requested version and custom patterns, so Initialize
                // must have run on this manager first.
                rmsManagerService.Initialize(ExchangeVersion, TimeZoneInfo.Local, _customPatterns);
                rmsManagerService.SetConnection(_accountName, _accountPassword, _accountDomainName, new Uri(_office365Url));

                // The empty string and trailing nulls are passed straight through; how they are
                // treated is up to TryCreateMeeting.
                var appt = rmsManagerService.TryCreateMeeting(meetingTitle, "", startDate, endDate, roomAccount, true, null, null);

                // The conversion reads through this manager's own service, so it needs the same
                // account and URL when it has not been connected yet.
                if (ServiceAccount == null)
                {
                    ServiceAccount = UserDataSingleton.GetUserData(_accountName, _accountPassword, _accountDomainName);
                    ServiceAccount.ServiceUrl = new Uri(_office365Url);
                    ConnectToService(ServiceAccount);
                }

                return ConvertToRoomAppointment(appt);
            }
        }

        /// <summary>
        /// Each call opens and disposes its own RmsManagerService; no connection is kept between
        /// calls.
        /// </summary>
        public void DeleteAppointment(string meetingId)
        {
            using (var rmsManagerService = new RmsManagerService(null, true))
            {
                rmsManagerService.Initialize(ExchangeVersion, TimeZoneInfo.Local, _customPatterns);
                rmsManagerService.SetConnection(_accountName, _accountPassword, _accountDomainName, new Uri(_office365Url));

                rmsManagerService.TryDeleteMeeting(meetingId);
            }
        }

        public void ModifyAppointment(string meetingId, DateTime endDate)
        {
            using (var rmsManagerService = new RmsManagerService(null, true))
            {
                rmsManagerService.Initialize(ExchangeVersion, TimeZoneInfo.Local, _customPatterns);
                rmsManagerService.SetConnection(_accountName, _accountPassword, _accountDomainName, new Uri(_office365Url));

                // Only the end time is passed; the null arguments are handed to TryUpdateMeeting
                // as given.
                rmsManagerService.TryUpdateMeeting(meetingId, null, null, null, endDate, null);
            }
        }

        /// <summary>
        /// Passes the paging limit and token through unchanged and returns the service's list as
        /// is.
        /// </summary>
        public IList<RoomAppointment> GetRoomAppointments(string roomAddress, DateTime startDate, DateTime endDate, int? maxItemsReturned = null, string rmsToken = null)
        {
            using (var rmsManagerService = new RmsManagerService(null, true))
            {
                rmsManagerService.Initialize(ExchangeVersion, TimeZoneInfo.Local, _customPatterns);
                rmsManagerService.SetConnection(_accountName, _accountPassword, _accountDomainName, new Uri(_office365Url));

                return rmsManagerService.GetRoomAppointments(roomAddress, startDate, endDate, maxItemsReturned, rmsToken);
            }
        }

        /// <summary>
        /// Each simple property is copied only when TryGetProperty reports it loaded and its value
        /// is non-null, so fields absent from the fetched property set keep their RoomAppointment
        /// defaults instead of throwing.
        /// </summary>
        private RoomAppointment ConvertToRoomAppointment(Appointment appt)
        {
            var roomAppointment = new RoomAppointment();

            if (appt.TryGetProperty(AppointmentSchema.Location, out var apptProperty) && apptProperty != null)
            {
                roomAppointment.Location = appt.Location;
            }

            if (appt.TryGetProperty(AppointmentSchema.ICalUid, out apptProperty) && apptProperty != null)
            {
                roomAppointment.ICalUid = appt.ICalUid;
            }

            if (appt.TryGetProperty(ItemSchema.ConversationId, out apptProperty) && apptProperty != null)
            {
                roomAppointment.ConversationId = appt.ConversationId.UniqueId;
            }

            if (appt.TryGetProperty(ItemSchema.Id, out apptProperty) && apptProperty != null)
            {
                roomAppointment.Id = appt.Id.UniqueId;
            }

            if (appt.TryGetProperty(AppointmentSchema.ICalDateTimeStamp, out apptProperty) && apptProperty != null)
            {
                roomAppointment.ICalDateTimeStamp = appt.ICalDateTimeStamp;
            }

            if (appt.TryGetProperty(ItemSchema.ParentFolderId, out apptProperty) && apptProperty != null)
            {
                roomAppointment.ParentFolderId = appt.ParentFolderId.UniqueId;
            }

            if (appt.TryGetProperty(ItemSchema.Subject, out apptProperty) && apptProperty != null)
            {
                roomAppointment.Subject = apptProperty.ToString();
            }

            if (appt.TryGetProperty(AppointmentSchema.Start, out apptProperty) && apptProperty != null)
            {
                roomAppointment.Start = appt.Start;
            }

            if (appt.TryGetProperty(AppointmentSchema.End, out apptProperty) && apptProperty != null)
            {
                roomAppointment.End = appt.End;
            }
            
            if (appt.TryGetProperty(AppointmentSchema.TimeZone, out apptProperty) && apptProperty != null)
            {
                roomAppointment.TimeZone = appt.TimeZone;
            }

            if (appt.TryGetProperty(AppointmentSchema.Duration, out apptProperty) && apptProperty != null)
            {
                roomAppointment.Duration = appt.Duration;
            }

            if (appt.TryGetProperty(ItemSchema.Culture, out apptProperty) && apptProperty != null)
            {
                roomAppointment.Culture = appt.Culture;
            }

            // Organizer lookup searches the directory first, then contacts, and asks for full
            // contact data. The first match supplies the display name and mailbox address; with no
            // match, the name and address stored on the appointment are used.
            NameResolutionCollection nrc = null;
            if (appt.TryGetProperty(AppointmentSchema.Organizer, out apptProperty) && apptProperty != null)
            {
                nrc = ExchangeService.ResolveName(appt.Organizer.Address, ResolveNameSearchLocation.DirectoryThenContacts, true);
                if (nrc.Count > 0)
                {
                    roomAppointment.Organizer = new MeetingRequestPerson
                    {
                        FullName = nrc[0].Contact.DisplayName,
                        Email = nrc[0].Mailbox.Address
                    };
                }
                else
                {
                    roomAppointment.Organizer = new MeetingRequestPerson
                    {
                        FullName = appt.Organizer.Name,
                        Email = appt.Organizer.Address
                    };
                }
            }

            if (appt.TryGetProperty(AppointmentSchema.IsAllDayEvent, out apptProperty) && apptProperty != null)
            {
                roomAppointment.IsAllDayEvent = appt.IsAllDayEvent;
            }

            if (appt.TryGetProperty(AppointmentSchema.IsRecurring, out apptProperty) && apptProperty != null)
            {
                roomAppointment.IsRecurring = appt.IsRecurring;
            }

            if (appt.TryGetProperty(AppointmentSchema.IsMeeting, out apptProperty) && apptProperty != null)
            {
                roomAppointment.IsMeeting = appt.IsMeeting;
            }

            if (appt.TryGetProperty(AppointmentSchema.IsOnlineMeeting, out apptProperty) && apptProperty != null)
            {
                roomAppointment.IsOnlineMeeting = appt.IsOnlineMeeting;
            }

            if (appt.TryGetProperty(AppointmentSchema.JoinOnlineMeetingUrl, out apptProperty) && apptProperty != null)
            {
                roomAppointment.JoinOnlineMeetingUrl = appt.JoinOnlineMeetingUrl;
            }

            // A second bind fetches what the first object may lack: attendees, attachment flags,
            // and bodies. RequestedBodyType is Text, so Body comes back as plain text for the URL
            // scan further on.
            var fullAppointment = Appointment.Bind(ExchangeService, appt.Id, new PropertySet(BasePropertySet.FirstClassProperties, AppointmentSchema.RequiredAttendees, AppointmentSchema.OptionalAttendees, ItemSchema.NormalizedBody, ItemSchema.TextBody, ItemSchema.Attachments, ItemSchema.HasAttachments) { RequestedBodyType = BodyType.Text });

            // Required attendees are added before optional ones, and each entry keeps an
            // IsOptional flag so the text formatter can split them again.
            IList<MeetingRequestParticipant> participants = new List<MeetingRequestParticipant>();

            foreach (var requiredAttendee in fullAppointment.RequiredAttendees)
            {
                participants.Add(new MeetingRequestParticipant
                {
                    FullName = requiredAttendee.Name,
                    Email = requiredAttendee.Address,
                    IsOptional = false
                });
            }

            foreach (var optionalAttendee in fullAppointment.OptionalAttendees)
            {
                participants.Add(new MeetingRequestParticipant
                {
                    FullName = optionalAttendee.Name,
                    Email = optionalAttendee.Address,
                    IsOptional = true
                });
            }

            roomAppointment.Participants = participants;

            // Body and attachments come from the bound appointment only when the service account
            // is itself the organizer, compared case-insensitively. Otherwise the organizer's sent
            // copy is looked up in this account's folders, and TextBody is the fallback when no
            // copy is found.
            if (roomAppointment.Organizer != null)
            {
                if (string.Equals(roomAppointment.Organizer.Email, ServiceAccount.UserName, StringComparison.OrdinalIgnoreCase))
                {
                    roomAppointment.BodyText = fullAppointment.Body;
                    roomAppointment.HasAttachments = fullAppointment.HasAttachments;
                    roomAppointment.AttachmentsItemId = fullAppointment.Id.UniqueId;
                }
                else
                {
                    // GetDetailsByOrganizer always returns a tuple; a null Item1 is what signals
                    // that no matching message was found.
                    var tuple = GetDetailsByOrganizer(roomAppointment.Organizer.Email, appt.DateTimeSent, appt.Subject);
                    if(tuple != null)
                    {
                        if (tuple.Item1 == null)
                        {
                            roomAppointment.BodyText = fullAppointment.TextBody;
                        }
                        else
                        {
                            roomAppointment.AttachmentsItemId = tuple.Item1.UniqueId;
                            roomAppointment.BodyText = tuple.Item2;
                            roomAppointment.HasAttachments = tuple.Item3;
                        }
                    }
                    
                }
            }

            // The scan runs on BodyText, which stays null if no organizer was resolved;
            // ExtractUrlsFromBody returns an empty list in that case.
            IList<string> urls = ExtractUrlsFromBody(roomAppointment.BodyText);

            var isFound = false;
            // The first body URL whose host contains any HostUrl among the first 22
            // ConferenceSystems entries wins. Its match overwrites the JoinOnlineMeetingUrl copied
            // earlier and sets JoinOnlineType. For example, host join.example.com matches a
            // HostUrl of example.com. isFound carries the inner break out of the outer loop.
            foreach (var url in urls)
            {
                var uri = new Uri(url);

                for (var i = 0; i < 22; i++)
                {
                    var hostUrl = JoinOnlineTypes.ConferenceSystems[i].HostUrl;
                    if (uri.Host.ToLowerInvariant().Contains(hostUrl))
                    {
                        roomAppointment.JoinOnlineMeetingUrl = url;
                        roomAppointment.JoinOnlineType = JoinOnlineTypes.ConferenceSystems[i].Type;
                        isFound = true;
                        break;
                    }
                }

                if (isFound)
                {
                    break;
                }
            }

            return roomAppointment;
        }

        /// <summary>
        /// Searches the connected account's Deleted Items, and then Sent Items only if that search
        /// finds nothing, using an AQS query. The query filters meeting items received on the send
        /// date, from the organizer, with the exact quoted subject. At most ten results are
        /// fetched, newest first, and only the top one is bound to read its text body and
        /// attachment flag. With no hit, the result is a tuple of null, null and false.
        /// </summary>
        private Tuple<ItemId, string, bool> GetDetailsByOrganizer(string meetingOrganizerEmailAddress, DateTime dateTimeSent, string subject)
        {
            ItemId itemId = null;
            string body = null;
            bool hasAttachments = false;

            // The date part keeps only the day, so every meeting with the same sender and subject
            // on that day is a candidate.
            var searchFilter = $"kind:meetings AND received:{dateTimeSent:MM/dd/yyyy} AND from:{meetingOrganizerEmailAddress} AND subject:\"{subject}\"";

            ItemView view = new ItemView(10)
            {
                PropertySet = new PropertySet(
                    ItemSchema.Id,
                    ItemSchema.DateTimeSent,
                    ItemSchema.Subject,
                    ItemSchema.Size),
                Traversal = ItemTraversal.Shallow
            };
            view.OrderBy.Add(ItemSchema.DateTimeSent, SortDirection.Descending);

            FindItemsResults<Item> findResults = ExchangeService.FindItems(WellKnownFolderName.DeletedItems, searchFilter, view);
            PropertySet props = new PropertySet(ItemSchema.ConversationId,
                                                ItemSchema.HasAttachments,
                                                ItemSchema.TextBody,
                                                ItemSchema.Body);

            var item = findResults.FirstOrDefault();
            if (item != null)
            {
                var versionItem = Item.Bind(ExchangeService, item.Id, props);
                itemId = item.Id;
                body = versionItem.TextBody;
                hasAttachments = versionItem.HasAttachments;
            }
            else
            {
                findResults = ExchangeService.FindItems(WellKnownFolderName.SentItems, searchFilter, view);

                item = findResults.FirstOrDefault();
                if (item != null)
                {
                    var versionItem = Item.Bind(ExchangeService, item.Id, props);
                    itemId = item.Id;
                    body = versionItem.TextBody;
                    hasAttachments = versionItem.HasAttachments;
                }
            }

            return new Tuple<ItemId, string, bool>(itemId, body, hasAttachments);
        }

        public IList<string> ExtractUrlsFromBody(string bodyAsText)
        {
            List<string> linkUrls = new List<string>();

            if (string.IsNullOrWhiteSpace(bodyAsText) == false)
            {
                // The "&amp;" in the character classes only adds the characters & a m p ; to the
                // sets; it does not match an HTML entity as one unit.
                Regex urlRx = new Regex(@"(http|ftp|https):\/\/([\w\-_]+(?:(?:\.[\w\-_]+)+))([\w\-\.,@?^=%&amp;:/~\+#]*[\w\-\@?^=%&amp;/~\+#])?", RegexOptions.Compiled | RegexOptions.IgnoreCase);
                foreach (Match m in urlRx.Matches(bodyAsText))
                {
                    // Links beginning with the two calendar prefixes are dropped so that calendar
                    // boilerplate links are not picked up as meeting links; this prefix test is
                    // case-sensitive.
                    if (m.Value.StartsWith("https://www.google.com/calendar") == false && m.Value.StartsWith("https://support.google.com/calendar") == false)
                    {
                        linkUrls.Add(m.Value);
                    }
                }
            }

            return linkUrls;
        }

        /// <summary>
        /// Writes an Internet Shortcut file named fileName plus .url into destinationFolder,
        /// overwriting any file already there, and returns its full path. The folder must already
        /// exist.
        /// </summary>
        public string CreateUrlShortcutFile(string linkUrl, string fileName, string destinationFolder)
        {
            var shotcutFilename = Path.Combine(destinationFolder, fileName + ".url");
            
            using (StreamWriter writer = new StreamWriter(shotcutFilename))
            {
                writer.WriteLine("[InternetShortcut]");
                writer.WriteLine("URL=" + linkUrl);
                writer.Flush();
            }

            return shotcutFilename;
        }

        /// <summary>
        /// Builds display text for the attendees, leaving out any participant whose trimmed email
        /// equals the organizer's, ignoring case. Optional names follow required ones inside
        /// parentheses. For example, required A and B with optional C give "A, B, (C)", only C
        /// gives "(C)", and nobody gives "none". With includeEmailAddress, each name becomes
        /// "FullName &lt;Email&gt;".
        /// </summary>
        public string GetParticipantsTextList(MeetingRequestPerson organizer, IList<MeetingRequestParticipant> participants, bool includeEmailAddress = false)
        {
            string[] requiredAttendees;
            string[] optionalAttendees;

            if (includeEmailAddress)
            {
                requiredAttendees = participants.Where(x => x.IsOptional == false && string.Equals(x.Email.Trim(), organizer.Email.Trim(), StringComparison.OrdinalIgnoreCase) == false).Select(x => $"{x.FullName} <{x.Email}>").ToArray();

                optionalAttendees = participants.Where(x => x.IsOptional == true && string.Equals(x.Email.Trim(), organizer.Email.Trim(), StringComparison.OrdinalIgnoreCase) == false).Select(x => $"{x.FullName} <{x.Email}>").ToArray();
            }
            else
            {
                requiredAttendees = participants.Where(x => x.IsOptional == false && string.Equals(x.Email.Trim(), organizer.Email.Trim(), StringComparison.OrdinalIgnoreCase) == false).Select(x => x.FullName).ToArray();

                optionalAttendees = participants.Where(x => x.IsOptional == true && string.Equals(x.Email.Trim(), organizer.Email.Trim(), StringComparison.OrdinalIgnoreCase) == false).Select(x => x.FullName).ToArray();
            }

            if (requiredAttendees.Length > 0)
            {
                if (optionalAttendees.Length > 0)
                {
                    return $"{string.Join(", ", requiredAttendees)}, ({string.Join(", ", optionalAttendees)})";
                }
                else
                {
                    return $"{string.Join(", ", requiredAttendees)}";
                }
            }
            else
            {
                if (optionalAttendees.Length > 0)
                {
                    return $"({string.Join(", ", optionalAttendees)})";
                }
                else
                {
                    return "none";
                }
            }
        }

        #endregion

        #region IDisposable Support

        /// <summary>
        /// Only drops references and clears the shared static user data; nothing else is released,
        /// so the object must be initialized again before reuse.
        /// </summary>
        public void Dispose()
        {
            ExchangeService = null;
            ServiceAccount = null;

            UserDataSingleton.UserData = null;
        }
        #endregion
    }
}
