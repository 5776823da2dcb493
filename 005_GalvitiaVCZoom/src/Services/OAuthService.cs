/*
 * Runs an OAuth authorization-code flow against Zoom's endpoints. RequestUserAuthorizationAsync
 * opens a browser window at the authorize URL and waits for the shared OAuthProvider to receive
 * the redirect carrying the code. RequestAccessTokenAsync then trades that code for an access and
 * refresh token pair. RefreshAccessTokenAsync and RevokeAccessTokenAsync send the same
 * Basic-authenticated form POST to the token and revoke URLs. Only the client credentials and
 * callback URL are kept; codes and tokens are held by the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Galvitia.Core.Helpers;
using Galvitia.VC.LocalServer;
using Galvitia.VC.Zoom.Data;
using RestSharp;

namespace Galvitia.VC.Zoom.Services
{
   public class OAuthService
   {
      private readonly string _clientId;
      private readonly string _clientSecret;
      private readonly string _callbackUrl;

      private readonly string _authorizeUrl = "https://zoom.us/oauth/authorize";
      private readonly string _tokenUrl = "https://zoom.us/oauth/token";
      private readonly string _revokeUrl = "https://zoom.us/oauth/revoke";

      public OAuthService(string clientId, string clientSecret, string callbackUrl)
      {
         _clientId = clientId;
         _clientSecret = clientSecret;
         _callbackUrl = callbackUrl;
      }

      public async Task<string> RequestUserAuthorizationAsync(string[] scopes, int timeoutInSeconds = 120, CancellationToken cancellation = default)
      {
         // Scopes are joined with commas and then encoded as one value, so { "meeting:write",
         // "user:read" } becomes "meeting%3awrite%2cuser%3aread".
         var scopeString = HttpUtility.UrlEncode(string.Join(",", scopes));
         var requestUrl = $"{_authorizeUrl}?response_type=code&client_id={_clientId}&scope={scopeString}&redirect_uri={HttpUtility.UrlEncode(_callbackUrl)}";

         // Records the chrome windows visible before launch. The finally block closes only windows
         // absent from this list, which removes the sign-in window whether the wait succeeded,
         // timed out or was cancelled.
         List<IntPtr> oldWindows = null;
         try
         {
            oldWindows = Process.GetProcessesByName("chrome").SelectMany(p => ProcessHelper.GetVisibleWindows(p)).ToList();
            Process.Start("chrome.exe", $"--new-window {requestUrl}");
            // The code is read from OAuthProvider.Default, so that provider must already be
            // listening for the redirect. A false result means nothing arrived within
            // timeoutInSeconds, and it becomes a TimeoutException rather than an empty code.
            var callback = await OAuthProvider.Default.WaitCallback(timeoutInSeconds, cancellation);

            if (!callback)
            {
               throw new TimeoutException();
            }

            return OAuthProvider.Default.GetUserAuthorizationCode();
         }
         finally
         {
            Process.GetProcessesByName("chrome").SelectMany(p => ProcessHelper.GetVisibleWindows(p)).
                                                 Where(w => !oldWindows.Contains(w)).
                                                 ToList().
                                                 ForEach(w => ProcessHelper.CloseWindow(w));
         }
      }

      public async Task<UserToken> RequestAccessTokenAsync(string userAuthenticationToken, int timeoutInSeconds = 120, CancellationToken cancellation = default)
      {
         RestClient client = new RestClient(_tokenUrl);
         // RestSharp's Timeout is in milliseconds, so the default of 120 seconds becomes 120000.
         client.Timeout = timeoutInSeconds * 1000;

         RestRequest request = new RestRequest(Method.POST);
         // The Basic credential is the Base64 of "clientId:clientSecret", with the pair encoded as
         // ISO-8859-1.
         var heaerValue = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes($"{_clientId}:{_clientSecret}"));
         request.AddHeader("Authorization", "Basic " + heaerValue);
         request.AddHeader("Content-Type", "application/x-www-form-urlencoded");

         request.AddParameter("grant_type", "authorization_code");
         request.AddParameter("code", userAuthenticationToken);
         request.AddParameter("redirect_uri", _callbackUrl);

         var response = await client.ExecuteAsync(request, cancellation);
         // The body is parsed before the status check so that an error response's "reason" field
         // can become the exception message. A transport error in ErrorException takes precedence
         // over it. ZoomManager branches on this message text, so changing it alters that caller's
         // fallback.
         dynamic json = JsonConvert.DeserializeObject(response.Content);

         if (!response.IsSuccessful)
         {
            if (response.ErrorException != null)
            {
               throw response.ErrorException;
            }
            throw new Exception((string)json.reason);
         }

         return new UserToken { AccessToken = (string)json.access_token, RefreshToken = (string)json.refresh_token };
      }

      /// <summary>
      /// Has the same request shape as RequestAccessTokenAsync but uses the refresh_token grant and
      /// sends no redirect_uri. The result carries both tokens from the response, and callers
      /// overwrite their cached pair with it.
      /// </summary>
      public async Task<UserToken> RefreshAccessTokenAsync(string userRefreshToken, int timeoutInSeconds = 120, CancellationToken cancellation = default)
      {
         RestClient client = new RestClient(_tokenUrl);
         client.Timeout = timeoutInSeconds * 1000;

         RestRequest request = new RestRequest(Method.POST);
         var heaerValue = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes($"{_clientId}:{_clientSecret}"));
         request.AddHeader("Authorization", "Basic " + heaerValue);
         request.AddHeader("Content-Type", "application/x-www-form-urlencoded");

         request.AddParameter("grant_type", "refresh_token");
         request.AddParameter("refresh_token", userRefreshToken);

         var response = await client.ExecuteAsync(request, cancellation);
         dynamic json = JsonConvert.DeserializeObject(response.Content);

         if (!response.IsSuccessful)
         {
            if (response.ErrorException != null)
            {
               throw response.ErrorException;
            }
            throw new Exception((string)json.reason);
         }

         return new UserToken { AccessToken = (string)json.access_token, RefreshToken = (string)json.refresh_token };
      }

      public async Task RevokeAccessTokenAsync(string userAuthenticationToken, int timeoutInSeconds = 120, CancellationToken cancellation = default)
      {
         RestClient client = new RestClient(_revokeUrl);
         client.Timeout = timeoutInSeconds * 1000;

         RestRequest request = new RestRequest(Method.POST);
         var heaerValue = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes($"{_clientId}:{_clientSecret}"));
         request.AddHeader("Authorization", "Basic " + heaerValue);
         request.AddHeader("Content-Type", "application/x-www-form-urlencoded");

         // ZoomManager passes its current access token here, and it is sent as the form field
         // "token". On success the method returns nothing.
         request.AddParameter("token", userAuthenticationToken);

         var response = await client.ExecuteAsync(request, cancellation);

         // Any exception raised in the failure branch, including the two thrown inside it, is
         // caught and replaced by one whose message is the raw response body.
         try
         {
            if (!response.IsSuccessful)
            {
               dynamic json = JsonConvert.DeserializeObject(response.Content);

               if (response.ErrorException != null)
               {
                  throw response.ErrorException;
               }
               throw new Exception((string)json.reason);
            }
         }
         catch
         {
            throw new Exception(response.Content);
         }
      }
   }
}
