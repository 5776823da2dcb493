using Galvitia.Core.Helpers;
using Galvitia.VC.LocalServer;
using Galvitia.VC.Webex.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace Galvitia.VC.Webex.Services
{
    /// <summary>
    /// Webex integration sign-in: the browser authorization through the local OAuthProvider, then
    /// the code and refresh-token exchanges. Errors carry Webex's message and error descriptions,
    /// in which WebexManager looks for "invalid_grant".
    /// </summary>
    public class OAuthService
    {
        private readonly string _clientId;
        private readonly string _clientSecret;
        private readonly string _callbackUrl;

        private readonly string _authorizeUrl = "https://webexapis.com/v1/authorize";
        private readonly string _tokenUrl = "https://webexapis.com/v1/access_token";
        private readonly string _authorizationsUrl = "https://webexapis.com/v1/authorizations";

        public OAuthService(int localServerPort, string clientId, string clientSecret)
        {
            _clientId = clientId;
            _clientSecret = clientSecret;
            // The code exchange sends this same redirect_uri, which OAuth requires to match the
            // one in the authorization request.
            _callbackUrl = $"http://localhost:{localServerPort}/webex_oauth";
        }

        public async Task<string> RequestUserAuthorizationAsync(string[] scopes, int timeoutInSeconds = 120, CancellationToken cancellation = default)
        {
            // client_id goes in unencoded, so it must hold only URL-safe characters. The scopes
            // are joined by spaces and then encoded.
            var requestUrl = $"{_authorizeUrl}?response_type=code&client_id={_clientId}&scope={HttpUtility.UrlEncode(string.Join(" ", scopes))}&redirect_uri={HttpUtility.UrlEncode(_callbackUrl)}";

            // As in the Zoom sign-in, only the Chrome windows this sign-in opened are closed.
            List<IntPtr> oldWindows = null;
            try
            {
                // Snapshot taken before Chrome starts. Any visible Chrome window missing from it
                // when the sign-in ends is closed, even one the user opened meanwhile.
                oldWindows = Process.GetProcessesByName("chrome").SelectMany(p => ProcessHelper.GetVisibleWindows(p)).ToList();
                Process.Start("chrome.exe", $"--new-window {requestUrl}");
                // A false result becomes a TimeoutException; the finally block still closes the
                // new windows.
                if (!await OAuthProvider.Default.WaitCallback(timeoutInSeconds, cancellation))
                {
                    throw new TimeoutException();
                }

                return OAuthProvider.Default.GetUserAuthorizationCode();
            }
            finally
            {
                // Runs on success, timeout and error alike, so the sign-in window is closed in
                // every case.
                Process.GetProcessesByName("chrome").SelectMany(p => ProcessHelper.GetVisibleWindows(p)).
                                                     Where(w => !oldWindows.Contains(w)).
                                                     ToList().
                                                     ForEach(w => ProcessHelper.CloseWindow(w));
            }
        }

        /// <summary>
        /// Exchanges the code returned by RequestUserAuthorizationAsync for tokens.
        /// </summary>
        public async Task<UserToken> RequestAccessTokenAsync(string userAuthenticationToken, int timeoutInSeconds = 120, CancellationToken cancellation = default)
        {
            return await RequestTokenAsync(new Dictionary<string, string>
            {
                { "grant_type", "authorization_code" },
                { "code", userAuthenticationToken },
                { "redirect_uri", _callbackUrl },
            }, timeoutInSeconds, cancellation);
        }

        /// <summary>
        /// RefreshToken is whatever the response holds, and null when it has none.
        /// </summary>
        public async Task<UserToken> RefreshAccessTokenAsync(string userRefreshToken, int timeoutInSeconds = 120, CancellationToken cancellation = default)
        {
            return await RequestTokenAsync(new Dictionary<string, string>
            {
                { "grant_type", "refresh_token" },
                { "refresh_token", userRefreshToken },
            }, timeoutInSeconds, cancellation);
        }

        /// <summary>
        /// Deletes the user's authorization of this integration, which revokes its tokens.
        /// </summary>
        public async Task RevokeAccessTokenAsync(string userAuthenticationToken, int timeoutInSeconds = 120, CancellationToken cancellation = default)
        {
            // The clientId query parameter chooses the integration; the bearer token chooses the
            // user.
            var client = new RestClient($"{_authorizationsUrl}?clientId={HttpUtility.UrlEncode(_clientId)}");
            // RestSharp's Timeout is in milliseconds, so the default of 120 seconds becomes
            // 120000.
            client.Timeout = timeoutInSeconds * 1000;
            var request = new RestRequest(Method.DELETE);
            request.AddHeader("Authorization", "Bearer " + userAuthenticationToken);

            var response = await client.ExecuteAsync(request, cancellation);
            if (!response.IsSuccessful)
            {
                // A transport failure rethrows RestSharp's exception. An HTTP error carries
                // Webex's message instead.
                throw response.ErrorException ?? new Exception(ReadError(response.Content));
            }
        }

        private async Task<UserToken> RequestTokenAsync(Dictionary<string, string> parameters, int timeoutInSeconds, CancellationToken cancellation)
        {
            var client = new RestClient(_tokenUrl);
            client.Timeout = timeoutInSeconds * 1000;
            var request = new RestRequest(Method.POST);
            // The client credentials travel in the form body with the grant parameters, not in an
            // Authorization header.
            request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
            request.AddParameter("client_id", _clientId);
            request.AddParameter("client_secret", _clientSecret);
            foreach (var parameter in parameters)
            {
                request.AddParameter(parameter.Key, parameter.Value);
            }

            var response = await client.ExecuteAsync(request, cancellation);
            if (!response.IsSuccessful)
            {
                throw response.ErrorException ?? new Exception(ReadError(response.Content));
            }

            // Absent string fields come back null, but a missing expires_in makes the double cast
            // throw.
            dynamic json = JsonConvert.DeserializeObject(response.Content);
            return new UserToken
            {
                AccessToken = (string)json.access_token,
                RefreshToken = (string)json.refresh_token,
                // expires_in is the token's lifetime in seconds from now.
                AccessTokenExpiration = DateTimeOffset.Now.AddSeconds((double)json.expires_in),
            };
        }

        /// <summary>
        /// The message followed by each error description on a new line, as MeetingService builds it.
        /// </summary>
        private static string ReadError(string content)
        {
            // A body with neither message nor errors is returned as it stands. A body that is not
            // JSON throws here.
            dynamic result = JsonConvert.DeserializeObject(content);
            var error = (string)result?.message;
            if (result?.errors != null)
            {
                foreach (dynamic item in (JArray)result.errors)
                {
                    // A message "m" with one description "d" gives "m\n\rd". Without a message,
                    // the text starts with the separator.
                    error += "\n\r" + item.description;
                }
            }
            return error ?? content;
        }
    }
}
