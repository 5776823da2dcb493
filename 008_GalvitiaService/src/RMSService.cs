/*
 * Talks to a web portal and a chat server over HTTP. It fetches the user's profile and avatar,
 * reports video-conference status, and renders or sends templated mail. The constructor fixes the
 * portal URL once: a local file wins, then the given URL, then a default. Profile, avatar and
 * video-conference calls send the bearer token held in _accessToken, so RefreshAccessToken has to
 * run before them and Clean empties it again. The mail calls ignore that token and fetch their own
 * through GetUserTokenAsync on every call. Each request creates and disposes its own HttpClient.
 */
using Newtonsoft.Json;
using Galvitia.Core;
using Galvitia.Service.Helper;
using Galvitia.Service.Interface;
using Galvitia.State;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Galvitia.Service
{
    /// <summary>
    /// Wraps the web portal and chat server calls. The bearer token is held in one field and is
    /// replaced or cleared by RefreshAccessToken and Clean.
    /// </summary>
    public class RMSService : IRMSService, IMailService
    {
        /// <summary>
        /// Until RefreshAccessToken runs, requests made with this token carry an empty bearer
        /// parameter.
        /// </summary>
        private string _accessToken = string.Empty;
        private string _meetingUrl = string.Empty;
        /// <summary>
        /// Used only by NotifyUserVideoConferenceStatus; nothing in this class changes it.
        /// </summary>
        private string _globalChatUrl = "https://globalchat.example";

        public RMSService(string meetingUrl)
        {
            _meetingUrl = meetingUrl;

            // A file named rmsserver.url beside the executing assembly overrides the argument. Its
            // trimmed text is taken as it stands, and the return skips the well-formed check
            // below.
            string localMeetingUrlFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "rmsserver.url");
            if (File.Exists(localMeetingUrlFilePath))
            {
                _meetingUrl = File.ReadAllText(localMeetingUrlFilePath).Trim();
                return;
            }

            // Example: "portal/api" is not an absolute URI, so the default portal URL replaces it.
            // Null, empty or whitespace input is replaced the same way.
            if (string.IsNullOrWhiteSpace(_meetingUrl) || Uri.IsWellFormedUriString(_meetingUrl, UriKind.Absolute) == false)
            {
                _meetingUrl = "https://api.example/webportal/";
            }
        }

        public string GetServerUrl()
        {
            return _meetingUrl;
        }

        public string GetCurrentAccessToken()
        {
            return _accessToken;
        }

        public RMSUserState GetCurrentUserProfile()
        {
            try
            {
                using (var httpRequest = new HttpClient())
                {
                    httpRequest.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);

                    // Task.Run wraps the async GET, and .Result blocks the caller until it
                    // finishes. A fault arrives wrapped in an AggregateException, which the catch
                    // below logs.
                    var response = Task.Run(async () =>
                    {
                        return await httpRequest.GetAsync($"{_meetingUrl.TrimEnd('/')}/api/Service/GetCurrentUserProfile");
                    }).Result;

                    // A non-success status throws here, so an error response body is never
                    // deserialized as a profile.
                    response.EnsureSuccessStatusCode();
                    RMSUserState currentUserState = JsonConvert.DeserializeObject<RMSUserState>(Task.Run(async () =>
                    {
                        return await response.Content.ReadAsStringAsync();
                    }).Result);

                    Logger.Debug($"RMS - GetCurrentUserProfile found: {currentUserState.FirstName} {currentUserState.LastName}");

                    return currentUserState;
                }
            }
            catch (Exception e)
            {
                // Network errors, a non-success status and JSON errors all end here. Callers get
                // null instead of an exception and must check for it.
                Logger.Warn($"RMS - GetCurrentUserProfile failed: {e.Message}");

                return null;
            }
        }

        /// <summary>
        /// Replaces the token used by the profile, avatar and video-conference calls; the mail
        /// methods never read it.
        /// </summary>
        public void RefreshAccessToken(string rmsToken)
        {
            this._accessToken = rmsToken;

            Logger.Debug("RMS - token arrived");
        }

        public void Clean()
        {
            this._accessToken = string.Empty;

            Logger.Debug("RMS - token cleaned");
        }

        /// <summary>
        /// Returns the avatar bytes exactly as the portal sends them. Any failure returns an empty
        /// array, so a zero-length result can mean either an error or an empty body.
        /// </summary>
        public byte[] ExtractAvatar()
        {
            try
            {
                using (var httpRequest = new HttpClient())
                {
                    httpRequest.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);

                    var response = httpRequest.GetAsync($"{_meetingUrl.TrimEnd('/')}/api/Service/GetUserAvatar/").Result;
                    response.EnsureSuccessStatusCode();

                    byte[] avatarData = response.Content.ReadAsByteArrayAsync().Result;

                    return avatarData;
                }
            }
            catch (Exception e)
            {
                // Both branches log at Warn and return the same empty array; they differ only in
                // the message prefix.
                if (e is System.Net.WebException wexc && wexc.Status == System.Net.WebExceptionStatus.NameResolutionFailure)
                {
                    Logger.Warn("ExtractAvatar: " + e.Message);
                }
                else
                {
                    Logger.Warn("ExtractAvatar failed: " + e.Message);
                }

                return new byte[0];
            }
        }

        /// <summary>
        /// Tells the chat server, through a GET with both values in the path, whether the user
        /// opened (1) or closed (0) the meeting's video conference. Failures are only logged, never
        /// thrown.
        /// </summary>
        public void NotifyUserVideoConferenceStatus(string meetingId, bool openVideoConference)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);

                    // Example: meetingId "m42" with openVideoConference true gives
                    // ".../api/GlobalChat/NotifyUserVideoConferenceStatus/m42/1".
                    var postUrl = $"{_globalChatUrl.TrimEnd('/')}/api/GlobalChat/NotifyUserVideoConferenceStatus/{meetingId}/{(openVideoConference ? "1" : "0")}";
                    var response = Task.Run(async () =>
                    {
                        return await client.GetAsync(postUrl);
                    }).Result;
                    response.EnsureSuccessStatusCode();

                    Logger.Debug("RMS - NotifyUserVideoConferenceStatus: " + openVideoConference);
                }
            }
            catch (Exception e)
            {
                // Logs the whole exception, stack trace included, where the other methods log only
                // its message.
                Logger.Warn("RMS - NotifyUserVideoConferenceStatus failed: " + e);
            }
        }

        /// <summary>
        /// Renders a named template without sending it: it gets a service token, posts language,
        /// sender, template name and arguments, and reads the reply as a MailTemplate. Any failure
        /// propagates as an exception.
        /// </summary>
        public async Task<MailTemplate> GetMailTemplateAsync(string templateName, Dictionary<string, string> arguments, string sender, CancellationToken cancel = default)
        {
            // Each call requests a new token with fixed service credentials instead of using the
            // user's _accessToken.
            var token = await GetUserTokenAsync("service@mail.example", "<password>", cancel);

            using(var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // The dictionary becomes a list of key/val objects, e.g. {"code":"7"} turns into
                // [{"key":"code","val":"7"}]. The current UI language and version 2 go with every
                // request.
                var content = new StringContent(JsonConvert.SerializeObject(new { lang = LocalizationHelper.CurrentLanguage, sender = sender, template = templateName, args = arguments.Select(a => new { key = a.Key, val = a.Value }).ToList(), version = 2 }), Encoding.UTF8, "application/json");
                var response = await client.PostAsync($"{_meetingUrl.TrimEnd('/')}/api/EmailService/Render", content, cancel);

                if (response.IsSuccessStatusCode)
                    return await response.Content.ReadAsAsync<MailTemplate>();

                // A non-success status throws with the raw response body as the message.
                throw new Exception(await response.Content.ReadAsStringAsync());
            }
        }

        /// <summary>
        /// Posts the same payload as GetMailTemplateAsync plus the recipient list under "to", this
        /// time to the Send endpoint.
        /// </summary>
        public async Task SendMailTamplateAsync(string templateName, Dictionary<string, string> arguments, string sender, IEnumerable<string> emails, CancellationToken cancel = default)
        {
            var token = await GetUserTokenAsync("service@mail.example", "<password>", cancel);

            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                var content = new StringContent(JsonConvert.SerializeObject(new
                {
                    lang = LocalizationHelper.CurrentLanguage,
                    sender = sender,
                    template = templateName,
                    to = emails,
                    args = arguments.Select(a => new { key = a.Key, val = a.Value }).ToList(),
                    version = 2
                }), Encoding.UTF8, "application/json");
                var response = await client.PostAsync($"{_meetingUrl.TrimEnd('/')}/api/EmailService/Send", content);

                if (response.IsSuccessStatusCode)
                {
                    Logger.Debug("RMS - SendMail OK");
                    return;
                }

                // A failure throws with the response body as its message;
                // TrySendEmailTemplateAsync turns that into false.
                throw new Exception(response.Content.ReadAsStringAsync().Result);
            }
        }

        /// <summary>
        /// IMailService: sends through SendMailTamplateAsync and reports a failure as false.
        /// </summary>
        public async Task<bool> TrySendEmailTemplateAsync(string templateName, Dictionary<string, string> arguments, string sender, IEnumerable<string> emails, CancellationToken cancel = default)
        {
            try
            {
                await SendMailTamplateAsync(templateName, arguments, sender, emails, cancel);
                return true;
            }
            catch (Exception e)
            {
                Logger.Warn("RMS - SendMail failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Exchanges credentials for a token with a password grant sent as form fields, plus app
        /// platform and app name. On success it returns access_token from the JSON reply; otherwise
        /// it throws with error_description.
        /// </summary>
        private async Task<string> GetUserTokenAsync(string email, string password, CancellationToken cancel = default)
        {
            using (HttpClient httpClient = new HttpClient())
            {
                var url = $"{_meetingUrl.TrimEnd('/')}/token";
                var requestParams = new Dictionary<string, string>
                {
                    { "grant_type", "password" },
                    { "username", email },
                    { "password", password},
                    { "appPlatform", "Windows" },
                    { "appName", "SMART TeamWorks" }
                };

                using (HttpContent requestContent = new FormUrlEncodedContent(requestParams))
                {
                    // Replaces whatever headers the content carries with one explicit Content-Type
                    // for the form body.
                    requestContent.Headers.Clear();
                    requestContent.Headers.Add("Content-Type", "application/x-www-form-urlencoded");

                    var response = await httpClient.PostAsync(url, requestContent, cancel);
                    // The body is parsed before the status is checked, so a non-JSON error reply
                    // throws here instead of reaching the error_description branch.
                    dynamic data = JsonConvert.DeserializeObject(await response.Content.ReadAsStringAsync());
                    if (response.IsSuccessStatusCode)
                        return (string)data.access_token;
                    throw new Exception((string)data.error_description);
                }
            }
        }
    }
}
