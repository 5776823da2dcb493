/*
 * Combines a local OAuth server, an OAuth service and a meeting service, keeping tokens in a
 * CacheProvider. The constructor starts the shared OAuthProvider.Default server before building
 * the services, and Dispose releases only that server. AuthorizeWebexUser is the one method that
 * obtains or renews tokens and saves them. Most other methods use a caller's token or the cached
 * one as it stands, without renewing it. GenerateAppUrlAsync builds a client link carrying a token
 * from AuthorizeWebexUser.
 */
using Galvitia.State;
using Galvitia.VC.LocalServer;
using Galvitia.VC.Webex.Data;
using Galvitia.VC.Webex.Providers;
using Galvitia.VC.Webex.Services;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace Galvitia.VC.Webex
{
    public class WebexManager : IDisposable
    {
        private readonly CacheProvider _webexCache;

        private readonly OAuthService _oAuthService;
        private readonly MeetingService _meetingService;
        
        private readonly bool _useDesktopClient;

        public WebexManager(string cachePath, int localServerPort, string clientId, string clientSecret, LocalizationLanguageState translations, bool useDesktopClient)
        {
            // Init local server for Oauth user authorization
            OAuthProvider.Default.Start(localServerPort, translations);

            // Init caching for oauth authorization and access tokens
            _webexCache = new CacheProvider(cachePath);

            // Init OAuth management class
            _oAuthService = new OAuthService(localServerPort, clientId, clientSecret);

            _meetingService = new MeetingService();

            _useDesktopClient = useDesktopClient;
        }

        public void Dispose()
        {
            OAuthProvider.Default.Dispose();
        }

        /// <summary>
        /// Each assignment rewrites the cache file, so this saves four times. Received is
        /// untouched, and the MinValue expiry makes the next AuthorizeWebexUser call renew.
        /// </summary>
        public void DeleteCache()
        {
            _webexCache.AuthenticationCode = string.Empty;
            _webexCache.AccessToken = string.Empty;
            _webexCache.RefreshToken = string.Empty;
            _webexCache.UserAccessTokenExpiration = DateTimeOffset.MinValue;
        }

        public async Task<string> AuthorizeWebexUser(bool requestUserInteraction, CancellationToken cancellation = default)
        {
            var userAsked = false;
            // Without a stored code the user is prompted only if interaction is allowed; otherwise
            // the exchange below runs with the empty code.
            if (string.IsNullOrWhiteSpace(_webexCache.AuthenticationCode) && requestUserInteraction)
            {
                _webexCache.AuthenticationCode = await _oAuthService.RequestUserAuthorizationAsync(new string[]
                {
                    "meeting:schedules_read",
                    "meeting:schedules_write",
                    "meeting:preferences_read",
                    "meeting:controls_read",
                    "meeting:participants_read",
                    "spark:all",
                    "spark:kms",
                    "spark:devices_read",
                    "spark:devices_write",
                    "spark:organizations_read",
                    "spark:places_read",
                    "spark:calls_read",
                    "analytics:read_all",
                }, 120, cancellation);
                // Stops the retry below from prompting a second time in this call.
                userAsked = true;
            }

            // Renews when the token expires within 120 seconds or already has. With an expiry of
            // 10:00:00, a time of 09:58:30 gives -90, which is above -120, so it renews; at
            // 09:57:00 the result is -180 and the cached token is returned. A MinValue expiry
            // always renews.
            if (DateTimeOffset.Now.Subtract(_webexCache.UserAccessTokenExpiration).TotalSeconds > -120)
            {
                try
                {
                    var user = await _oAuthService.RequestAccessTokenAsync(_webexCache.AuthenticationCode, 120, cancellation);
                    _webexCache.AccessToken = user.AccessToken;
                    _webexCache.RefreshToken = user.RefreshToken;
                    _webexCache.UserAccessTokenExpiration = (DateTimeOffset)user.AccessTokenExpiration;
                    _webexCache.Received = DateTimeOffset.Now;
                    return user.AccessToken;
                }
                catch (Exception ex)
                {
                    // The failed code is cleared so a later prompt fetches a new one instead of
                    // reusing it.
                    _webexCache.AuthenticationCode = string.Empty;
                    // Recovery depends on text in the exception message; any other failure is
                    // rethrown.
                    if (ex.Message.Contains("invalid_grant") || (ex.Message.Contains("null or empty")))
                    {
                        // A stored refresh token is tried first; if the refresh throws, that
                        // exception reaches the caller.
                        if (!string.IsNullOrWhiteSpace(_webexCache.RefreshToken))
                        {
                            var user = await _oAuthService.RefreshAccessTokenAsync(_webexCache.RefreshToken, 120, cancellation);
                            _webexCache.AccessToken = user.AccessToken;
                            _webexCache.RefreshToken = user.RefreshToken;
                            _webexCache.UserAccessTokenExpiration = (DateTimeOffset)user.AccessTokenExpiration;
                            _webexCache.Received = DateTimeOffset.Now;
                            return user.AccessToken;
                        }
                        else if (requestUserInteraction && !userAsked)
                        {
                            // Recurses once: the code was just cleared, so the inner call prompts
                            // and sets its own userAsked, and a second failure there is rethrown.
                            return await AuthorizeWebexUser(true, cancellation);
                        }
                        else
                        {
                            throw ex;
                        }
                    }
                    else
                    {
                        throw ex;
                    }
                }
            }

            return _webexCache.AccessToken;
        }

        public async Task<string> GetUserEmail(string userAccessToken, CancellationToken cancellation = default)
        {
            return await _meetingService.GetUserEmail(userAccessToken, 120, cancellation);
        }

        public async Task<Meeting> GetMeetingFromLink(string userAccessToken, Uri link, CancellationToken cancellation = default)
        {
            return await _meetingService.GetMeetingFromLink(userAccessToken, link, 120, cancellation);
        }

        public async Task<string> GetCurrentUserEmail(CancellationToken cancellation = default)
        {
            // Uses the cached token without checking its expiry.
            return await _meetingService.GetUserEmail(_webexCache.AccessToken, 120, cancellation);
        }

        public async Task RevokeCurrentWebexUser(CancellationToken cancellation = default)
        {
            if (!string.IsNullOrWhiteSpace(_webexCache.AccessToken))
            {
                await RevokeWebexUser(_webexCache.AccessToken, cancellation);
            }
        }

        public async Task RevokeWebexUser(string userAccessToken, CancellationToken cancellation = default)
        {
            // The cache is cleared only after revocation succeeds; if the call throws, the stored
            // tokens remain.
            await _oAuthService.RevokeAccessTokenAsync(userAccessToken, 120, cancellation);

            _webexCache.AuthenticationCode = string.Empty;
            _webexCache.AccessToken = string.Empty;
            _webexCache.RefreshToken = string.Empty;
            _webexCache.UserAccessTokenExpiration = DateTimeOffset.MinValue;
        }

        public async Task<List<People>> SearchParticipant(string search, string userAccessToken = null)
        {
            // A null token falls back to the cached one, unrenewed; the two methods below do the
            // same.
            return await _meetingService.ListPeople(userAccessToken ?? _webexCache.AccessToken, search, 120);
        }

        public async Task<Meeting> CreateInstantMeeting(string subject, DateTime startTime, DateTime endTime, List<string> participantsEmail, string userAccessToken = null)
        {
            return await _meetingService.CreateInstantMeeting(userAccessToken ?? _webexCache.AccessToken, subject, startTime, endTime, participantsEmail, 120);
        }

        public async Task EndMeeting(string meetingId, string userAccessToken = null)
        {
            await _meetingService.EndMeeting(userAccessToken ?? _webexCache.AccessToken, meetingId, 10);
        }

        public async Task<string> GenerateAppUrlAsync(string destination, string roomName, string password = null)
        {
            var baseHost = "https://webex-client.example";
            // Links already on this host are returned as they are so they are not wrapped twice; a
            // null destination throws here.
            if (destination.StartsWith(baseHost))
            {
                return destination;
            }

            // With the desktop client, any destination starting with http also passes through.
            if (destination.StartsWith("http") && _useDesktopClient)
            {
                return destination;
            }

            // Never prompts, and any failure is swallowed, leaving access_token null.
            string access_token = null;
            try {
                access_token = await AuthorizeWebexUser(false);
            } catch (Exception) { }
            // UrlEncode returns null for null and concatenation treats null as empty, so a missing
            // token or password gives an empty value. For example, destination sip:room with no
            // token yields token=&destination=sip%3aroom.
            return baseHost + "?token=" + HttpUtility.UrlEncode(access_token) + "&destination=" + HttpUtility.UrlEncode(destination) + "&password=" + HttpUtility.UrlEncode(password) + "&roomName=" + HttpUtility.UrlEncode(roomName) + "&desktop=" + (_useDesktopClient ? "true" : "false");
        }
    }
}
