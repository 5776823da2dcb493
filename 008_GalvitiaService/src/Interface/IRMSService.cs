/*
 * Client for the RMS server. It exposes the server URL and current access token, replaces or
 * clears the token, and reads the user profile and raw avatar bytes. It also reports per meeting
 * whether a user opened a video conference, and fetches or sends mail templates asynchronously.
 */
using Galvitia.State;
using System.Threading;
using System.Threading.Tasks;

namespace Galvitia.Service.Interface
{
    public interface IRMSService
    {
        string GetServerUrl();
        string GetCurrentAccessToken();
        void RefreshAccessToken(string token);
        void Clean();

        RMSUserState GetCurrentUserProfile();
        byte[] ExtractAvatar();

        void NotifyUserVideoConferenceStatus(string meetingId, bool openVideoConference);

        /// <summary>
        /// Fetching and sending take the same template name, argument map and sender; only sending
        /// adds recipient addresses.
        /// </summary>
        Task<MailTemplate> GetMailTemplateAsync(string templateName, System.Collections.Generic.Dictionary<string, string> arguments, string sender, CancellationToken cancel = default(CancellationToken));
        Task SendMailTamplateAsync(string templateName, System.Collections.Generic.Dictionary<string, string> arguments, string sender, System.Collections.Generic.IEnumerable<string> emails, CancellationToken cancel = default(CancellationToken));
    }
}
