/*
 * Handles Zoom sign-in and API calls for one user. The constructor starts the shared OAuthProvider
 * callback listener. The authorization code and tokens are cached in a CacheProvider, obtained
 * through OAuthService, and the cached access token is passed to UserService for contact search
 * and meeting calls. When such a call fails with an access-token error, AuthorizeZoomUser runs
 * without user interaction and the call repeats, bounded by a counter shared by the retrying
 * methods. Dispose disposes the provider started in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Galvitia.State;
using Galvitia.VC.LocalServer;
using Galvitia.VC.Zoom.Data;
using Galvitia.VC.Zoom.Providers;
using Galvitia.VC.Zoom.Services;

namespace Galvitia.VC.Zoom
{
   public class ZoomManager : IDisposable
   {
      private readonly CacheProvider _zoomCache;
      private readonly OAuthService _oAuthService;
      private readonly UserService _userService;

      /// <summary>
      /// This counter is shared by SearchParticipant, CreateInstantMeeting and
      /// AddMeetingRegistrant. Because the check is "&lt;= 3", a call can be retried with the
      /// counter at 0, 1, 2 and 3, which gives up to four retries before the failure is returned.
      /// </summary>
      private int _refreshTries = 0;

      public ZoomManager(string cacheFilePath, int localServerPort, string clientId, string clientSecret, string callbackUrl, LocalizationLanguageState translations)
      {
         // This must run before any interactive AuthorizeZoomUser call, because
         // RequestUserAuthorizationAsync waits on this provider for the code.
         OAuthProvider.Default.Start(localServerPort, translations);
         _zoomCache = new CacheProvider(cacheFilePath);
         _oAuthService = new OAuthService(clientId, clientSecret, callbackUrl);
         _userService = new UserService();
      }

      public void Dispose()
      {
         OAuthProvider.Default.Dispose();
      }

      public void DeleteCache()
      {
         // Clears all three cached secrets; Received is left unchanged.
         _zoomCache.AccessToken = string.Empty;
         _zoomCache.RefreshToken = string.Empty;
         _zoomCache.AuthenticationCode = string.Empty;
      }

      public void ReloadCache()
      {
         _zoomCache.ReloadLocalCache();
      }

      /// <summary>
      /// Returns a fresh access token. With no cached code and requestUserInteraction false, the
      /// exchange is still attempted with the empty code. If that fails with a message mentioning
      /// "authorization code", the cached refresh token is used instead.
      /// </summary>
      public async Task<string> AuthorizeZoomUser(bool requestUserInteraction, CancellationToken cancellation = default)
      {
         var userAsked = false;
         if (string.IsNullOrWhiteSpace(_zoomCache.AuthenticationCode) && requestUserInteraction)
         {
            _zoomCache.AuthenticationCode = await _oAuthService.RequestUserAuthorizationAsync(new[] { "meeting:write", "user:read", "contact:read" }, 120, cancellation);
            userAsked = true;
         }

         try
         {
            var token = await _oAuthService.RequestAccessTokenAsync(_zoomCache.AuthenticationCode, 120, cancellation);
            _zoomCache.AccessToken = token.AccessToken;
            _zoomCache.RefreshToken = token.RefreshToken;
            _zoomCache.Received = DateTimeOffset.Now;

            return token.AccessToken;
         }
         catch (Exception e)
         {
            // The code is cleared on any failure, so the check at the top sees it empty and the
            // next interactive call prompts the user again.
            _zoomCache.AuthenticationCode = string.Empty;
            // Only failures mentioning "authorization code" take the refresh or re-prompt path,
            // and other errors are rethrown. A failure of the refresh call itself propagates to
            // the caller.
            if (e.Message.Contains("authorization code"))
            {
               if (!string.IsNullOrWhiteSpace(_zoomCache.RefreshToken))
               {
                  var token = await _oAuthService.RefreshAccessTokenAsync(_zoomCache.RefreshToken, 120, cancellation);
                  _zoomCache.AccessToken = token.AccessToken;
                  _zoomCache.RefreshToken = token.RefreshToken;
                  _zoomCache.Received = DateTimeOffset.Now;

                  return token.AccessToken;
               }

               if (requestUserInteraction && !userAsked)
               {
                  // The user is asked at most once: this repeat call opens the browser only when
                  // this call has not already done so.
                  return await AuthorizeZoomUser(true, cancellation);
               }

               throw e;
            }
            throw e;
         }
      }

      public async Task<string> GetUserEmail(string userAccessToken, CancellationToken cancellation = default)
      {
         return await _userService.GetUserEmail(userAccessToken, 10, cancellation);
      }

      public async Task<string> GetCurrentUserEmail(CancellationToken cancellation = default)
      {
         // Uses whatever access token is cached, possibly an empty one; no re-authorization is
         // attempted here.
         return await _userService.GetUserEmail(_zoomCache.AccessToken, 10, cancellation);
      }

      public async Task RevokeZoomUser(string userAccessToken, CancellationToken cancellation = default)
      {
         // The cache is cleared only after the revoke call returns, so if it throws the cached
         // tokens stay.
         await _oAuthService.RevokeAccessTokenAsync(userAccessToken, 120, cancellation);

         _zoomCache.AccessToken = string.Empty;
         _zoomCache.RefreshToken = string.Empty;
         _zoomCache.AuthenticationCode = string.Empty;
      }

      public async Task RevokeCurrentZoomUser(CancellationToken cancellation = default)
      {
         // Does nothing when no access token is cached, so a second call after a successful revoke
         // is a no-op.
         if (!string.IsNullOrWhiteSpace(_zoomCache.AccessToken))
         {
            await RevokeZoomUser(_zoomCache.AccessToken, cancellation);
         }
      }

      /// <summary>
      /// An explicit userAccessToken takes precedence over the cached one and is passed unchanged
      /// to each retry. Once the error is not an access-token error or the limit is reached, the
      /// method returns null instead of throwing.
      /// </summary>
      public async Task<List<User>> SearchParticipant(string search, string userAccessToken = null)
      {
         try
         {
            var result = await _userService.SearchContact(userAccessToken ?? _zoomCache.AccessToken, search, 10);
            _refreshTries = 0;
            return result;
         }
         catch (Exception e)
         {
            // The match on "access token" ignores case. AuthorizeZoomUser(false) never opens the
            // browser, and if it throws, that exception escapes instead of the null return.
            if ((e.Message.ToLower().Contains("access token") && _refreshTries <= 3))
            {
               _refreshTries++;
               await AuthorizeZoomUser(false);
               return await SearchParticipant(search, userAccessToken);
            }

            return null;
         }
      }

      public async Task<Meeting> CreateInstantMeeting(string subject, int durationInMinutes, string userAccessToken = null)
      {
         try
         {
            var meeting = await _userService.CreateInstantMeeting(userAccessToken ?? _zoomCache.AccessToken, subject, durationInMinutes, 10);
            _refreshTries = 0;
            return meeting;
         }
         catch (Exception e)
         {
            // For example, with the counter at 4 this branch is skipped and the original exception
            // is rethrown.
            if ((e.Message.ToLower().Contains("access token") && _refreshTries <= 3))
            {
               _refreshTries++;
               await AuthorizeZoomUser(false);
               return await CreateInstantMeeting(subject, durationInMinutes, userAccessToken);
            }

            // The counter goes back to zero on success or on a final failure here, so every retry
            // taken before that counts toward the shared limit.
            _refreshTries = 0;
            throw e;
         }
      }

      /// <summary>
      /// Uses the same retry scheme as CreateInstantMeeting, written as if/else because there is no
      /// result to return. An exception from the repeated call propagates to the caller.
      /// </summary>
      public async Task AddMeetingRegistrant(long meetingId, List<User> users, string userAccessToken = null)
      {
         try
         {
            await _userService.AddMeetingRegistrant(userAccessToken ?? _zoomCache.AccessToken, meetingId, users, 10);
            _refreshTries = 0;
         }
         catch (Exception e)
         {
            if ((e.Message.ToLower().Contains("access token") && _refreshTries <= 3))
            {
               _refreshTries++;
               await AuthorizeZoomUser(false);
               await AddMeetingRegistrant(meetingId, users, userAccessToken);
            }
            else
            {
               _refreshTries = 0;
               throw e;
            }
         }
      }

      public async Task EndMeeting(long meetingId, string userAccessToken = null)
      {
         // Has no retry or re-authorization, so an access-token failure goes straight to the
         // caller.
         await _userService.EndMeeting(userAccessToken ?? _zoomCache.AccessToken, meetingId, 10);
      }
   }
}
