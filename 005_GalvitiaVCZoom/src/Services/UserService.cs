using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Galvitia.VC.Zoom.Data;
using RestSharp;

namespace Galvitia.VC.Zoom.Services
{
   /// <summary>
   /// Zoom REST calls made for the signed-in user. Errors are thrown with Zoom's own message, which
   /// ZoomManager searches for "access token" before it re-authorizes.
   /// </summary>
   public class UserService
   {
      private readonly string _apiUrl = "https://api.zoom.us/v2";

      public async Task<string> GetUserEmail(string userAccessToken, int timeoutInSeconds = 120, CancellationToken cancellation = default)
      {
         var result = await ExecuteAsync(userAccessToken, $"{_apiUrl}/users/me", Method.GET, null, timeoutInSeconds, cancellation);
         return (string)result.email;
      }

      public async Task<List<User>> SearchContact(string userAccessToken, string search, int timeoutInSeconds = 120, CancellationToken cancellation = default)
      {
         // The search text is URL-encoded. A response without "contacts" yields an empty list
         // rather than null.
         var result = await ExecuteAsync(userAccessToken, $"{_apiUrl}/contacts?search_key={HttpUtility.UrlEncode(search)}", Method.GET, null, timeoutInSeconds, cancellation);
         return result.contacts == null ? new List<User>() : ((JArray)result.contacts).ToObject<List<User>>();
      }

      /// <summary>
      /// Schedules a meeting starting now, with registration approved automatically so that
      /// registrants can be added to it.
      /// </summary>
      public async Task<Meeting> CreateInstantMeeting(string userAccessToken, string subject, int durationInMinutes, int timeoutInSeconds = 120, CancellationToken cancellation = default)
      {
         // start_time has whole-second precision, and its trailing Z is copied literally. The
         // value must therefore come from UtcNow, or the time would be read as UTC with the wrong
         // offset.
         var body = new
         {
            topic = subject,
            type = 2,
            start_time = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            duration = durationInMinutes,
            settings = new { approval_type = 0 },
         };
         var result = await ExecuteAsync(userAccessToken, $"{_apiUrl}/users/me/meetings", Method.POST, body, timeoutInSeconds, cancellation);
         return ((JObject)result).ToObject<Meeting>();
      }

      public async Task AddMeetingRegistrant(string userAccessToken, long meetingId, List<User> users, int timeoutInSeconds = 120, CancellationToken cancellation = default)
      {
         // Registrants are posted one at a time. A failure throws and skips the remaining users,
         // while those already added stay registered.
         foreach (var user in users)
         {
            var body = new { email = user.Email, first_name = user.FirstName, last_name = user.LastName };
            await ExecuteAsync(userAccessToken, $"{_apiUrl}/meetings/{meetingId}/registrants", Method.POST, body, timeoutInSeconds, cancellation);
         }
      }

      public async Task EndMeeting(string userAccessToken, long meetingId, int timeoutInSeconds = 120, CancellationToken cancellation = default)
      {
         await ExecuteAsync(userAccessToken, $"{_apiUrl}/meetings/{meetingId}/status", Method.PUT, new { action = "end" }, timeoutInSeconds, cancellation);
      }

      private async Task<dynamic> ExecuteAsync(string userAccessToken, string url, Method method, object body, int timeoutInSeconds, CancellationToken cancellation)
      {
         var client = new RestClient(url);
         // RestSharp reads Timeout in milliseconds: 120 seconds becomes 120000.
         client.Timeout = timeoutInSeconds * 1000;
         var request = new RestRequest(method);
         request.AddHeader("Authorization", "Bearer " + userAccessToken);
         if (body != null)
         {
            // The body goes out as a JSON string with the application/json content type.
            request.AddParameter("application/json", JsonConvert.SerializeObject(body), ParameterType.RequestBody);
         }

         var response = await client.ExecuteAsync(request, cancellation);
         if (!response.IsSuccessful)
         {
            if (response.ErrorException != null)
            {
               // Transport failures such as timeouts are rethrown as they are, without a Zoom
               // message.
               throw response.ErrorException;
            }
            dynamic error = JsonConvert.DeserializeObject(response.Content);
            throw new Exception((string)error?.message ?? response.StatusDescription);
         }

         // An empty body returns null, so callers that need a result must expect one.
         return string.IsNullOrWhiteSpace(response.Content) ? null : JsonConvert.DeserializeObject(response.Content);
      }
   }
}
