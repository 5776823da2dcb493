/*
 * Wraps the Google Calendar, OAuth2 user-info and People APIs behind one object that keeps the
 * user's tokens in a CacheProvider. AuthorizeGoogleUser fills that cache, either by running the
 * interactive authorization through OAuthService or by refreshing an expired token. The lazily
 * created service properties read those cached tokens through SetupUserCredential the first time
 * they are used. The calendar and contact methods then go through those services. So authorization
 * has to run before any API method, and SignOut or a token failure in GetSignedInAccount drops the
 * services so that the next use builds them again from the cache.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Http;
using Google.Apis.Oauth2.v2.Data;
using Google.Apis.Oauth2.v2;
using Google.Apis.PeopleService.v1.Data;
using Google.Apis.PeopleService.v1;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Newtonsoft.Json;
using Galvitia.State.Data;
using Galvitia.Google.Data;
using Galvitia.Google.Providers;
using Galvitia.Google.Services;
using Galvitia.State;
using Galvitia.VC.LocalServer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Galvitia.Google
{
    public class GoogleManager : IDisposable
    {
        /// <summary>
        /// Token store shared by the authorization methods, which write it, and
        /// SetupUserCredential, which reads it to build credentials.
        /// </summary>
        private readonly CacheProvider _googleCache;
        private readonly OAuthService _oAuthService;
        /// <summary>
        /// Backing fields for the lazy service properties below; null means the service is built on
        /// next access.
        /// </summary>
        private CalendarService _calendarService;
        private Oauth2Service _userService;
        private PeopleServiceService _peopleService;

        private string _clientId;
        private string _clientSecret;
        private string _cachePath;

        /// <summary>
        /// Built on first access with a credential made from the tokens cached at that moment, then
        /// reused until SignOut or the catch in GetSignedInAccount sets the field back to null.
        /// </summary>
        private CalendarService GoogleCalendar
        {
            get
            {
                if (_calendarService == null)
                {
                    _calendarService = new CalendarService(new BaseClientService.Initializer
                    {
                        HttpClientInitializer = SetupUserCredential(),
                        ApplicationName = _applicationName,
                    });
                }
                return _calendarService;
            }
        }

        private Oauth2Service GoogleUser
        {
            get
            {
                if (_userService == null)
                {
                    _userService = new Oauth2Service(new BaseClientService.Initializer
                    {
                        HttpClientInitializer = SetupUserCredential(),
                        ApplicationName = _applicationName,
                    });
                }
                return _userService;
            }
        }

        private PeopleServiceService People
        {
            get
            {
                if (_peopleService == null)
                {
                    _peopleService = new PeopleServiceService(new BaseClientService.Initializer
                    {
                        HttpClientInitializer = SetupUserCredential(),
                        ApplicationName = _applicationName,
                    });
                }
                return _peopleService;
            }
        }

        /// <summary>
        /// Permissions requested during the interactive authorization in AuthorizeGoogleUser; the
        /// calendar, contact and profile calls below depend on them being granted.
        /// </summary>
        string[] _scopes = new string[] {
            "https://www.googleapis.com/auth/userinfo.profile",
            "https://www.googleapis.com/auth/contacts.readonly",
            "https://www.googleapis.com/auth/contacts.other.readonly",
            "https://www.googleapis.com/auth/calendar.events",
            "https://www.googleapis.com/auth/userinfo.email",
            "https://www.googleapis.com/auth/drive",
            "https://www.googleapis.com/auth/calendar.readonly"
        };

        /// <summary>
        /// Sent as the application name on every service created by this class.
        /// </summary>
        private string _applicationName = "Velvevo";

        public GoogleManager(string cachePath, int localServerPort, string clientId, string clientSecret, string callbackUrl, LocalizationLanguageState translations)
        {
            _cachePath = cachePath;
            _clientId = clientId;
            _clientSecret = clientSecret;

            // Starts the shared default OAuthProvider on the given local port before any
            // authorization can run; Dispose shuts down that same shared instance.
            OAuthProvider.Default.Start(localServerPort, translations);
            _googleCache = new CacheProvider(cachePath);
            _oAuthService = new OAuthService(clientId, clientSecret, callbackUrl);
        }

        public void Dispose()
        {
            OAuthProvider.Default.Dispose();
        }

        /// <summary>
        /// Blanks the three tokens so the next AuthorizeGoogleUser sees no access token and takes
        /// the interactive path; ExpiresIn and Received are left as they are.
        /// </summary>
        public void DeleteCache()
        {
            _googleCache.UserAccessToken = string.Empty;
            _googleCache.UserRefreshToken = string.Empty;
            _googleCache.IdToken = string.Empty;
        }

        public async Task AuthorizeGoogleUser(bool requestUserInteraction, int timeoutInSeconds = 120, CancellationToken cancellation = default)
        {
            // Interactive authorization runs when there is no cached access token or the caller
            // asks for it; otherwise the cached token is kept and only refreshed if it has
            // expired.
            if (string.IsNullOrWhiteSpace(_googleCache.UserAccessToken) | requestUserInteraction)
            {
                var code = await _oAuthService.RequestUserAuthorizationAsync(_scopes, timeoutInSeconds, cancellation);
                await RequestToken(code, cancellation);
            }
            else
            {
                // Refreshes only once the token has been expired for more than 30 seconds.
                // Example: received at 10:00:00 with ExpiresIn 3600 gives expiry 11:00:00; at
                // 11:00:20 the cutoff is 10:59:50, so nothing happens; at 11:00:31 the cutoff is
                // 11:00:01, which is past expiry, so RefreshToken runs.
                if (_googleCache.Received.AddSeconds(_googleCache.ExpiresIn) < DateTimeOffset.Now.AddSeconds(-30))
                    await RefreshToken(cancellation);
            }
        }

        /// <summary>
        /// Exchanges the authorization code for tokens, with a 120-second timeout, and records when
        /// they were received and how long they last, for the expiry check above.
        /// </summary>
        private async Task RequestToken(string authCode, CancellationToken cancellation = default)
        {
            var tokens = await _oAuthService.RequestAccessTokenAsync(authCode, 120, cancellation);

            _googleCache.UserAccessToken = tokens.AccessToken;
            // A token response may omit the refresh token, so the previously cached one is kept in
            // that case rather than being overwritten with null.
            _googleCache.UserRefreshToken = tokens.RefreshToken ?? _googleCache.UserRefreshToken;
            _googleCache.IdToken = tokens.IdToken;
            _googleCache.ExpiresIn = tokens.ExpiresIn;
            _googleCache.Received = tokens.Received;
        }

        /// <summary>
        /// Uses the cached refresh token to get a new access token and overwrites all cached token
        /// fields with the response.
        /// </summary>
        private async Task RefreshToken(CancellationToken cancellation = default)
        {
            var tokens = await _oAuthService.RefreshAccessTokenAsync(_googleCache.UserRefreshToken, 120, cancellation);

            _googleCache.UserAccessToken = tokens.AccessToken;
            _googleCache.UserRefreshToken = tokens.RefreshToken;
            _googleCache.IdToken = tokens.IdToken;
            _googleCache.ExpiresIn = tokens.ExpiresIn;
            _googleCache.Received = tokens.Received;
        }

        public void SignOut()
        {
            // Clearing the service instances makes the next property access build a fresh
            // credential from the cache instead of reusing the old one.
            _userService = null;

            _calendarService = null;
            _peopleService = null;

            // Removes the cache file at the fixed name under the cache directory, if it exists.
            var cacheFilePath = Path.Combine(_cachePath, "GoogleLocal.cache");
            if (File.Exists(cacheFilePath))
                File.Delete(cacheFilePath);
        }

        public async Task<UserInfo> GetSignedInAccount(CancellationToken cancelToken = default)
        {
            // Builds a separate credential only to return its access token; the user-info call
            // itself goes through the lazy GoogleUser service.
            var userCredential = SetupUserCredential();
            if (userCredential != null)
            {
                try
                {
                    var userinfo = await GoogleUser.Userinfo.Get().ExecuteAsync(cancelToken);
                    return new UserInfo
                    {
                        Email = userinfo.Email,
                        AccessToken = userCredential.Token?.AccessToken,
                    };
                }
                catch (TokenResponseException)
                {
                    _userService = null;

                    _calendarService = null;
                    _peopleService = null;
                }
            }

            return new UserInfo();
        }

        /// <summary>
        /// Returns calendar id to display name, leaving out calendars where the user's access role
        /// is "reader", so read-only calendars are not offered.
        /// </summary>
        public async Task<Dictionary<string, string>> GetCalendars(CancellationToken cancelToken = default)
        {
            var calendars = await GoogleCalendar.CalendarList.List().ExecuteAsync(cancelToken);
            return calendars.Items
                        .Where(i => i.AccessRole != "reader")
                        .ToDictionary(c => c.Id, c => c.Summary);
        }

        public async Task<Events> GetEventsAsync(DateTime startDateBegin, DateTime startDateEnd, string calendarId = "primary", CancellationToken cancelToken = default)
        {
            var request = GoogleCalendar.Events.List(calendarId);
            // The Calendar API treats TimeMin as a bound on event end and TimeMax as a bound on
            // event start, so events that overlap the window are returned.
            request.TimeMin = startDateBegin;
            request.TimeMax = startDateEnd;

            request.ShowDeleted = false;
            // Expanding recurring events into single instances is required by the API for ordering
            // by start time.
            request.SingleEvents = true;
            request.OrderBy = EventsResource.ListRequest.OrderByEnum.StartTime;

            return await request.ExecuteAsync(cancelToken);
        }

        /// <summary>
        /// Reads events with tokens the caller supplies instead of the cached ones, using a
        /// throwaway CalendarService that is never stored in the fields.
        /// </summary>
        public async Task<Events> GetEventsAsync(DateTime startDateBegin, DateTime startDateEnd, string userAccessToken, string userRefreshToken, string calendarId = "primary", CancellationToken cancelToken = default)
        {
            // The token is treated as issued now with a lifetime of just under an hour; the
            // refresh token is there so the credential can renew it once the library considers it
            // stale.
            var initialToken = new TokenResponse
            {
                AccessToken = userAccessToken,
                RefreshToken = userRefreshToken,
                IssuedUtc = DateTime.UtcNow,
                ExpiresInSeconds = 3599,
            };

            // Uses the current OS user name as the credential's user key.
            var credentials = SetupUserCredential(initialToken, Environment.UserName);
            var service = new CalendarService(new BaseClientService.Initializer
            {
                HttpClientInitializer = credentials,
                ApplicationName = _applicationName,
            });
            var request = service.Events.List(calendarId);
            request.TimeMin = startDateBegin;
            request.TimeMax = startDateEnd;

            request.ShowDeleted = false;
            request.SingleEvents = true;
            request.OrderBy = EventsResource.ListRequest.OrderByEnum.StartTime;

            return await request.ExecuteAsync(cancelToken);
        }

        public async Task<Event> AddCalendarEvent(string subject, DateTime start, DateTime end, string locationName, string body, string calendarId,
            string organizerName, string organizerEmail, bool createMeet = false, List<string> participantEmails = null, string flag = null, bool sendMail = true,
            CancellationToken cancelToken = default)
        {
            // Start and end are converted to UTC and written in round-trip ISO 8601 format with
            // the time zone set to UTC, so the API gets an explicit instant whatever the caller's
            // DateTimeKind.
            var newEvent = new Event
            {
                Description = body,
                End = new EventDateTime
                {
                    DateTimeRaw = end.ToUniversalTime().ToString("O"),
                    TimeZone = "UTC"
                },
                Location = locationName,
                Start = new EventDateTime
                {
                    DateTimeRaw = start.ToUniversalTime().ToString("O"),
                    TimeZone = "UTC"
                },
                Summary = subject,
            };

            // The organizer is added as the first attendee, flagged as organizer, only when an
            // email is given.
            if (!string.IsNullOrWhiteSpace(organizerEmail))
            {
                newEvent.Attendees = new List<EventAttendee>
                {
                    new EventAttendee
                    {
                        Email = organizerEmail,
                        Organizer = true
                    },
                };
            }

            // Participants are appended after the organizer. Reminders are replaced only when a
            // participant list is given, even an empty one.
            if (participantEmails != null)
            {
                if (newEvent.Attendees == null)
                    newEvent.Attendees = new List<EventAttendee>();

                participantEmails.ForEach(p => newEvent.Attendees.Add(new EventAttendee { Email = p }));

                newEvent.Reminders = new Event.RemindersData
                {
                    UseDefault = false,
                };

                // With mail enabled, default reminders are replaced by an email and a popup
                // reminder at zero minutes, so both fire at the event's start.
                if (sendMail)
                {
                    newEvent.Reminders.Overrides = new List<global::Google.Apis.Calendar.v3.Data.EventReminder>
                        {
                            new global::Google.Apis.Calendar.v3.Data.EventReminder{ Method = "email", Minutes = 0},
                            new global::Google.Apis.Calendar.v3.Data.EventReminder{ Method = "popup", Minutes = 0},
                        };
                }
            }

            // Asks the API to create a Meet conference. The RequestId is a fresh GUID in "N" form
            // (32 hex digits, no hyphens), so each call makes its own request.
            if (createMeet)
            {
                newEvent.ConferenceData = new ConferenceData
                {
                    CreateRequest = new CreateConferenceRequest
                    {
                        RequestId = Guid.NewGuid().ToString("N"),
                        ConferenceSolutionKey = new ConferenceSolutionKey { Type = "hangoutsMeet" },
                    }
                };
            }

            // The flag is stored as a shared extended property under the key "flag", which
            // RemoveCalendarEvent checks before deleting.
            if (!string.IsNullOrWhiteSpace(flag))
            {
                newEvent.ExtendedProperties = new Event.ExtendedPropertiesData()
                {
                    Shared = new Dictionary<string, string>()
                    {
                        {"flag",flag}
                    }
                };
            }

            var request = GoogleCalendar.Events.Insert(newEvent, calendarId);
            // ConferenceDataVersion 1 is needed for the API to act on the conference create
            // request above; otherwise the request is ignored.
            request.ConferenceDataVersion = 1;
            // All sends invitation mail to attendees and None sends none, so sendMail controls
            // both the reminders and the notifications.
            request.SendUpdates = (sendMail == true) ? EventsResource.InsertRequest.SendUpdatesEnum.All : EventsResource.InsertRequest.SendUpdatesEnum.None;

            return await request.ExecuteAsync(cancelToken);
        }

        public async Task<Event> UpdateCalendarEvent(string id, string calendarId, DateTime? start = null, DateTime? end = null, string subject = null,
                string body = null, bool createMeet = false, List<string> participantEmails = null, bool sendMail = true,
                CancellationToken cancelToken = default)
        {
            // Fetches the whole event, changes it and sends it back with Update, which replaces
            // the stored event with this object.
            var theEvent = await GoogleCalendar.Events.Get(calendarId, id).ExecuteAsync(cancelToken);

            if (start != null)
            {
                var startStr = start.Value.ToUniversalTime().ToString("O");
                // The check compares strings only, so the same instant written in another format
                // is still rewritten; either way the value sent is the new one.
                if (theEvent.Start.DateTimeRaw != startStr)
                    theEvent.Start.DateTimeRaw = startStr;
            }

            if (end != null)
            {
                var endStr = end.Value.ToUniversalTime().ToString("O");
                if (theEvent.End.DateTimeRaw != endStr)
                    theEvent.End.DateTimeRaw = endStr;
            }

            // A null or blank subject or body leaves the existing value unchanged, so these fields
            // cannot be cleared through this method.
            if (!string.IsNullOrWhiteSpace(subject))
            {
                theEvent.Summary = subject;
            }

            if (!string.IsNullOrWhiteSpace(body))
            {
                theEvent.Description = body;
            }

            if (participantEmails != null)
            {
                // Replaces the whole attendee list, including any organizer entry, with the given
                // emails; pass null to leave attendees unchanged.
                theEvent.Attendees = participantEmails.Select(p => new EventAttendee { Email = p }).ToList();

                theEvent.Reminders = new Event.RemindersData
                {
                    UseDefault = false,
                };

                if (sendMail)
                {
                    theEvent.Reminders.Overrides = new List<global::Google.Apis.Calendar.v3.Data.EventReminder>
                        {
                            new global::Google.Apis.Calendar.v3.Data.EventReminder{ Method = "email", Minutes = 0},
                            new global::Google.Apis.Calendar.v3.Data.EventReminder{ Method = "popup", Minutes = 0},
                        };
                }
            }

            // Passing false leaves any existing conference data as it is; true requests a new
            // conference with a fresh RequestId.
            if (createMeet)
            {
                theEvent.ConferenceData = new ConferenceData
                {
                    CreateRequest = new CreateConferenceRequest
                    {
                        RequestId = Guid.NewGuid().ToString("N"),
                        ConferenceSolutionKey = new ConferenceSolutionKey { Type = "hangoutsMeet" },
                    }
                };
            }

            var request = GoogleCalendar.Events.Update(theEvent, calendarId, id);
            request.ConferenceDataVersion = 1;
            request.SendUpdates = (sendMail == true) ? EventsResource.UpdateRequest.SendUpdatesEnum.All : EventsResource.UpdateRequest.SendUpdatesEnum.None;


            return await request.ExecuteAsync(cancelToken);
        }

        /// <summary>
        /// Adds the attendee to the event's attendee list and writes the event back.
        /// </summary>
        public async Task<Event> AddParticipantToEventAsync(string calendarName, string appointmentId, EventAttendee data, CancellationToken cancelToken = default)
        {
            // Fetch, append and update; no duplicate check is made, so adding an attendee already
            // on the event lists them twice.
            var theEvent = await GoogleCalendar.Events.Get(calendarName, appointmentId).ExecuteAsync(cancelToken);

            // Events with no attendees return null here, so an empty list is used as the starting
            // point.
            theEvent.Attendees = (theEvent.Attendees ?? new List<EventAttendee>()).Append(data).ToList();

            // Unlike AddCalendarEvent and UpdateCalendarEvent, this request sets neither
            // SendUpdates nor ConferenceDataVersion.
            return await GoogleCalendar.Events.Update(theEvent, calendarName, appointmentId).ExecuteAsync(cancelToken);
        }

        public async Task RemoveCalendarEvent(string id, string calendarId, string flag = null, CancellationToken cancelToken = default)
        {
            // The event is always fetched first, so a Get failure, such as a missing event, throws
            // before any delete is tried.
            var theEvent = await GoogleCalendar.Events.Get(calendarId, id).ExecuteAsync(cancelToken);

            // With a flag, the event is deleted only if its shared "flag" property equals that
            // flag exactly; any mismatch or missing property returns without deleting or raising
            // an error. Without a flag, the event is deleted unconditionally.
            if (!string.IsNullOrWhiteSpace(flag))
            {
                if (theEvent.ExtendedProperties == null)
                {
                    return;
                }
                if (theEvent.ExtendedProperties.Shared?.ContainsKey("flag") != true)
                {
                    return;
                }
                if (theEvent.ExtendedProperties.Shared["flag"] != flag)
                {
                    return;
                }
            }

            await GoogleCalendar.Events.Delete(calendarId, id).ExecuteAsync(cancelToken);
        }

        /// <summary>
        /// Runs two searches in order, first "other contacts" and then saved contacts, and joins
        /// the results without removing duplicates, so a person found by both appears twice.
        /// </summary>
        public async Task<List<ContactData>> SearchAllContacts(string search, CancellationToken cancelToken = default)
        {
            var result = new List<Person>();

            var otherContactsRequest = People.OtherContacts.Search();
            otherContactsRequest.Query = search;
            // Only names and email addresses are requested; these are the only fields read when
            // the results are mapped below.
            otherContactsRequest.ReadMask = "names,emailAddresses";

            var otherContacts = await otherContactsRequest.ExecuteAsync(cancelToken);
            if (otherContacts.Results != null)
                result.AddRange(otherContacts.Results.Select(r => r.Person));

            var contactsRequest = People.People.SearchContacts();
            contactsRequest.Query = search;
            contactsRequest.ReadMask = "names,emailAddresses";

            var contacs = await contactsRequest.ExecuteAsync(cancelToken);
            if (contacs.Results != null)
                result.AddRange(contacs.Results.Select(r => r.Person));

            // Maps each person to its first name's display name (null if there are no names) and
            // all its email values (an empty array if there are none).
            return result
                .Select(p => new ContactData
                {
                    DisplayName = p.Names?.FirstOrDefault()?.DisplayName,
                    Emails = p.EmailAddresses?.Select(e => e.Value).ToArray() ?? new string[0]
                })
                .ToList();
        }

        /// <summary>
        /// Builds a new authorization flow on each call from the client id and secret, with a new
        /// CacheProvider on the same path as its data store. With no token given, it wraps the
        /// currently cached tokens.
        /// </summary>
        private UserCredential SetupUserCredential(TokenResponse tokenResponse = null, string user = "user")
        {
            using (var stream = GenerateStreamFromCredentials())
            {
                var initializer = new AuthorizationCodeFlow.Initializer("https://accounts.google.com/o/oauth2/v2/auth/oauthchooseaccount", "https://www.googleapis.com/oauth2/v4/token");
                initializer.ClientSecrets = GoogleClientSecrets.FromStream(stream).Secrets;
                initializer.DataStore = new CacheProvider(_cachePath);

                if (tokenResponse == null)
                {
                    tokenResponse = new TokenResponse()
                    {
                        AccessToken = _googleCache.UserAccessToken,
                        IdToken = _googleCache.IdToken,
                        RefreshToken = _googleCache.UserRefreshToken,
                    };
                }

                var flow = new AuthorizationCodeFlow(initializer);
                // The user key passed here is used by the flow's data store; the cached-token path
                // uses "user" and the explicit-token overload uses the OS user name.
                return new UserCredential(flow, user, tokenResponse);
            }
        }

        /// <summary>
        /// Builds an installed-app client-secrets JSON document in memory from the stored client id
        /// and secret, so GoogleClientSecrets.FromStream can parse it without a file on disk.
        /// </summary>
        private Stream GenerateStreamFromCredentials()
        {
            var jsonData = JsonConvert.SerializeObject(new
            {
                installed = new
                {
                    client_id = _clientId,
                    client_secret = _clientSecret,
                    auth_uri = "https://accounts.google.com/o/oauth2/auth",
                    token_uri = "https://oauth2.googleapis.com/token",
                    auth_provider_x509_cert_url = "https://www.googleapis.com/oauth2/v1/certs",
                    redirect_uris = new string[2] { "urn:ietf:wg:oauth:2.0:oob", "http://localhost" }
                }
            });

            // The writer is flushed but not disposed, because disposing it would close the stream;
            // the caller's using block disposes the stream instead.
            var credStream = new MemoryStream();
            var writer = new StreamWriter(credStream);
            writer.Write(jsonData);
            writer.Flush();
            // Rewinds to the start so the reader sees the whole JSON document rather than reading
            // from the end.
            credStream.Position = 0;
            return credStream;
        }
    }
}
