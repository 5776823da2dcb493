using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Galvitia.Microsoft.Data;
using Galvitia.State;
using Galvitia.VC.LocalServer;
using Microsoft.Graph;
using Microsoft.Identity.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Galvitia.Microsoft
{
    /// <summary>
    /// Office 365 calendar, people and Teams client: Graph REST calls with tokens from MSAL. The first sign-in opens
    /// the browser and takes the code from the redirect through the shared OAuthProvider; MSAL's token cache is kept
    /// in the cache folder, so later calls refresh silently.
    /// </summary>
    public class MicrosoftManager
    {
        private static readonly string[] _scopes = { "User.Read", "User.ReadBasic.All", "Calendars.ReadWrite", "Mail.Read", "OnlineMeetings.ReadWrite" };

        private readonly IConfidentialClientApplication _application;
        private readonly string _graphUrl;
        private readonly string _cacheFilePath;

        public MicrosoftManager(string cachePath, int localServerPort, string clientId, string clientSecret, string tenant, string redirectUrl,
            LocalizationLanguageState translations, string graphHost, string loginHost)
        {
            _graphUrl = $"https://{graphHost}/v1.0/";
            _cacheFilePath = Path.Combine(cachePath, "MicrosoftLocal.cache");
            OAuthProvider.Default.Start(localServerPort, translations);

            _application = ConfidentialClientApplicationBuilder.Create(clientId)
                .WithClientSecret(clientSecret)
                .WithAuthority($"https://{loginHost}/{tenant}")
                .WithRedirectUri(redirectUrl)
                .Build();
            _application.UserTokenCache.SetBeforeAccess(args =>
            {
                if (File.Exists(_cacheFilePath))
                    args.TokenCache.DeserializeMsalV3(File.ReadAllBytes(_cacheFilePath));
            });
            _application.UserTokenCache.SetAfterAccess(args =>
            {
                if (args.HasStateChanged)
                {
                    System.IO.Directory.CreateDirectory(cachePath);
                    File.WriteAllBytes(_cacheFilePath, args.TokenCache.SerializeMsalV3());
                }
            });
        }

        /// <summary>
        /// Today's room calendar: the signed-in account's events between the two dates, each with its invitation mails.
        /// </summary>
        public async Task<IList<EventBatch>> GetEventsAsync(DateTime startDateBegin, DateTime startDateEnd, CancellationToken cancelToken = default)
        {
            var token = await GetAccessTokenAsync(cancelToken);
            var batches = new List<EventBatch>();
            foreach (var item in await GetEventsAsync(startDateBegin, startDateEnd, token, cancelToken))
            {
                var subject = (item.Subject ?? string.Empty).Replace("'", "''");
                var messages = await SendAsync<JObject>(HttpMethod.Get, $"me/messages?$filter={Uri.EscapeDataString($"subject eq '{subject}'")}&$select=conversationId,body&$top=1", null, token, cancelToken);
                batches.Add(new EventBatch { Event = item, Messages = messages["value"].ToObject<List<Message>>() });
            }
            return batches;
        }

        /// <summary>
        /// The events between the two dates of the account the given token belongs to, times in UTC.
        /// </summary>
        public async Task<IList<Event>> GetEventsAsync(DateTime startDateBegin, DateTime startDateEnd, string userAccessToken, CancellationToken cancelToken = default)
        {
            var path = $"me/calendarView?startDateTime={Uri.EscapeDataString(startDateBegin.ToUniversalTime().ToString("o"))}&endDateTime={Uri.EscapeDataString(startDateEnd.ToUniversalTime().ToString("o"))}&$top=100";
            var result = await SendAsync<JObject>(HttpMethod.Get, path, null, userAccessToken, cancelToken);
            return result["value"].ToObject<List<Event>>();
        }

        /// <summary>
        /// Users of the organisation whose name or mail starts with the text; a null token uses the signed-in account.
        /// </summary>
        public async Task<IList<User>> SearchUser(string search, string userAccessToken, CancellationToken cancelToken = default)
        {
            var token = userAccessToken ?? await GetAccessTokenAsync(cancelToken);
            var text = (search ?? string.Empty).Replace("\"", string.Empty);
            var result = await SendAsync<JObject>(HttpMethod.Get, $"users?$search={Uri.EscapeDataString($"\"displayName:{text}\" OR \"mail:{text}\"")}&$select=id,displayName,mail", null, token, cancelToken);
            return result["value"].ToObject<List<User>>();
        }

        public async Task<OnlineMeeting> CreateTeamsInstantMeeting(DateTime startDate, DateTime endDate, string subject, List<string> participantsId, CancellationToken cancelToken = default)
        {
            var body = new
            {
                startDateTime = startDate.ToUniversalTime().ToString("o"),
                endDateTime = endDate.ToUniversalTime().ToString("o"),
                subject,
                participants = new { attendees = Attendees(participantsId) }
            };
            return await SendAsync<OnlineMeeting>(HttpMethod.Post, "me/onlineMeetings", body, await GetAccessTokenAsync(cancelToken), cancelToken);
        }

        /// <summary>
        /// Sets the meeting's attendees to the given users.
        /// </summary>
        public async Task AddTeamsParticipants(string meetingId, List<string> participantsId, CancellationToken cancelToken = default)
        {
            var body = new { participants = new { attendees = Attendees(participantsId) } };
            await SendAsync<JObject>(new HttpMethod("PATCH"), $"me/onlineMeetings/{meetingId}", body, await GetAccessTokenAsync(cancelToken), cancelToken);
        }

        /// <summary>
        /// Books the room: an event in the signed-in calendar with the room as resource attendee. Returns its id.
        /// </summary>
        public async Task<string> AddCalendarEvent(string subject, DateTime start, DateTime end, string body, string locationName, string roomName, string roomEmail, CancellationToken cancelToken = default)
        {
            var request = new Dictionary<string, object>
            {
                ["subject"] = subject,
                ["body"] = new { contentType = "HTML", content = body },
                ["start"] = Date(start),
                ["end"] = Date(end),
                ["location"] = new { displayName = string.IsNullOrEmpty(locationName) ? roomName : locationName },
                ["attendees"] = new[] { new { type = "resource", emailAddress = new { address = roomEmail, name = roomName } } }
            };
            var created = await SendAsync<Event>(HttpMethod.Post, "me/events", request, await GetAccessTokenAsync(cancelToken), cancelToken);
            return created.Id;
        }

        /// <summary>
        /// Changes only the values given.
        /// </summary>
        public async Task UpdateCalendarEvent(string id, DateTime? start = null, DateTime? end = null, string subject = null, string body = null, CancellationToken cancelToken = default)
        {
            var request = new Dictionary<string, object>();
            if (start.HasValue) request["start"] = Date(start.Value);
            if (end.HasValue) request["end"] = Date(end.Value);
            if (subject != null) request["subject"] = subject;
            if (body != null) request["body"] = new { contentType = "HTML", content = body };
            await SendAsync<JObject>(new HttpMethod("PATCH"), $"me/events/{id}", request, await GetAccessTokenAsync(cancelToken), cancelToken);
        }

        public async Task RemoveCalendarEvent(string id, CancellationToken cancelToken = default)
        {
            await SendAsync<JObject>(HttpMethod.Delete, $"me/events/{id}", null, await GetAccessTokenAsync(cancelToken), cancelToken);
        }

        /// <summary>
        /// The signed-in account: its mail (or sign-in name when it has none) and display name.
        /// </summary>
        public async Task<Tuple<string, string>> GetSignedInAccount(CancellationToken cancelToken = default)
        {
            var me = await SendAsync<User>(HttpMethod.Get, "me?$select=displayName,mail,userPrincipalName", null, await GetAccessTokenAsync(cancelToken), cancelToken);
            return Tuple.Create(me.Mail ?? me.UserPrincipalName, me.DisplayName);
        }

        private static object Attendees(IEnumerable<string> participantsId)
        {
            return (participantsId ?? Enumerable.Empty<string>()).Select(id => new { identity = new { user = new { id } } }).ToList();
        }

        private static object Date(DateTime value)
        {
            return new { dateTime = value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss"), timeZone = "UTC" };
        }

        /// <summary>
        /// A cached account's token, refreshed silently; without one the browser signs in and the redirect's code is exchanged.
        /// </summary>
        private async Task<string> GetAccessTokenAsync(CancellationToken cancelToken)
        {
            var account = (await _application.GetAccountsAsync()).FirstOrDefault();
            if (account != null)
            {
                try
                {
                    return (await _application.AcquireTokenSilent(_scopes, account).ExecuteAsync(cancelToken)).AccessToken;
                }
                catch (MsalUiRequiredException)
                {
                }
            }

            var url = await _application.GetAuthorizationRequestUrl(_scopes).ExecuteAsync(cancelToken);
            Process.Start(url.ToString());
            if (!await OAuthProvider.Default.WaitCallback(120, cancelToken))
                throw new TimeoutException("Microsoft sign-in timed out");

            var result = await _application.AcquireTokenByAuthorizationCode(_scopes, OAuthProvider.Default.GetUserAuthorizationCode()).ExecuteAsync(cancelToken);
            return result.AccessToken;
        }

        /// <summary>
        /// A failed call throws ServiceException with the status and Graph's error object.
        /// </summary>
        private async Task<T> SendAsync<T>(HttpMethod method, string path, object body, string accessToken, CancellationToken cancelToken)
        {
            using (var client = new HttpClient())
            using (var request = new HttpRequestMessage(method, _graphUrl + path))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                request.Headers.Add("ConsistencyLevel", "eventual");
                if (body != null)
                    request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

                var response = await client.SendAsync(request, cancelToken);
                var text = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    Error error = null;
                    try { error = JObject.Parse(text)["error"]?.ToObject<Error>(); } catch (JsonException) { }
                    throw new ServiceException(error ?? new Error { Code = response.StatusCode.ToString(), Message = response.ReasonPhrase }, response.StatusCode);
                }
                return string.IsNullOrWhiteSpace(text) ? default : JsonConvert.DeserializeObject<T>(text);
            }
        }
    }
}
