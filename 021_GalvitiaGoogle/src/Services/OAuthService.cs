using Galvitia.Core.Helpers;
using Galvitia.Google.Data;
using Galvitia.VC.LocalServer;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace Galvitia.Google.Services
{
    /// <summary>
    /// Google sign-in: the browser authorization through the local OAuthProvider, then the code and
    /// refresh-token exchanges at Google's token endpoint.
    /// </summary>
    public class OAuthService
    {
        private readonly string _clientId;
        private readonly string _clientSecret;
        private readonly string _callbackUrl;

        private readonly string _authorizeUrl = "https://accounts.google.com/o/oauth2/v2/auth";
        private readonly string _tokenUrl = "https://oauth2.googleapis.com/token";

        /// <summary>
        /// The same callbackUrl is sent in the code exchange, which OAuth requires to match the
        /// authorization request.
        /// </summary>
        public OAuthService(string clientId, string clientSecret, string callbackUrl)
        {
            _clientId = clientId;
            _clientSecret = clientSecret;
            _callbackUrl = callbackUrl;
        }

        /// <summary>
        /// Asks for offline access with the consent prompt, so that the token exchange also
        /// returns a refresh token.
        /// </summary>
        public async Task<string> RequestUserAuthorizationAsync(string[] scopes, int timeoutInSeconds = 120, CancellationToken cancellation = default)
        {
            // client_id goes in unencoded, so it must hold only URL-safe characters.
            var requestUrl = $"{_authorizeUrl}?response_type=code&access_type=offline&prompt=consent&client_id={_clientId}&scope={HttpUtility.UrlEncode(string.Join(" ", scopes))}&redirect_uri={HttpUtility.UrlEncode(_callbackUrl)}";

            // As in the Zoom sign-in, only the Chrome windows this sign-in opened are closed.
            List<IntPtr> oldWindows = null;
            try
            {
                // Snapshot taken before Chrome starts. Any visible Chrome window missing from it
                // afterwards is closed, even one the user opened meanwhile.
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
                // Runs on success, timeout and error alike.
                Process.GetProcessesByName("chrome").SelectMany(p => ProcessHelper.GetVisibleWindows(p)).
                                                     Where(w => !oldWindows.Contains(w)).
                                                     ToList().
                                                     ForEach(w => ProcessHelper.CloseWindow(w));
            }
        }

        public async Task<UserToken> RequestAccessTokenAsync(string userAuthenticationCode, int timeoutInSeconds = 120, CancellationToken cancellation = default)
        {
            return await RequestTokenAsync(new Dictionary<string, string>
            {
                { "grant_type", "authorization_code" },
                { "code", userAuthenticationCode },
                { "redirect_uri", _callbackUrl },
            }, timeoutInSeconds, cancellation);
        }

        /// <summary>
        /// Google's refresh response holds no refresh token, so RefreshToken comes back null.
        /// </summary>
        public async Task<UserToken> RefreshAccessTokenAsync(string userRefreshToken, int timeoutInSeconds = 120, CancellationToken cancellation = default)
        {
            return await RequestTokenAsync(new Dictionary<string, string>
            {
                { "grant_type", "refresh_token" },
                { "refresh_token", userRefreshToken },
            }, timeoutInSeconds, cancellation);
        }

        private async Task<UserToken> RequestTokenAsync(Dictionary<string, string> parameters, int timeoutInSeconds, CancellationToken cancellation)
        {
            var client = new RestClient(_tokenUrl);
            // RestSharp's Timeout is in milliseconds, so the default of 120 seconds becomes
            // 120000.
            client.Timeout = timeoutInSeconds * 1000;
            var request = new RestRequest(Method.POST);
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
                // A transport failure rethrows RestSharp's exception. An HTTP error becomes
                // "error: description", such as "invalid_grant: ...".
                if (response.ErrorException != null)
                {
                    throw response.ErrorException;
                }
                // Google answers {"error": "invalid_grant", "error_description": "..."}.
                dynamic error = JsonConvert.DeserializeObject(response.Content);
                throw new Exception($"{(string)error?.error}: {(string)error?.error_description}");
            }

            // Received is stamped here because expires_in counts seconds from this response. For
            // example, 3599 received at 10:00:00 expires at 10:59:59.
            dynamic json = JsonConvert.DeserializeObject(response.Content);
            return new UserToken
            {
                AccessToken = (string)json.access_token,
                RefreshToken = (string)json.refresh_token,
                IdToken = (string)json.id_token,
                ExpiresIn = (long)json.expires_in,
                Received = DateTimeOffset.Now,
            };
        }
    }
}
