/*
 * Wraps the Webex REST API for meetings and people, with one method per remote operation. Each
 * method builds its own RestClient for a single endpoint URL, sends the caller's access token as a
 * Bearer header and parses the response body as dynamic JSON. A failed response is turned into an
 * Exception whose text is the top-level message followed by each error description, except in the
 * people search, which instead skips the failed lookup. The class holds no state beyond two base
 * URLs, so its methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RestSharp;
using Galvitia.VC.Webex.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading;
using System.Web;

namespace Galvitia.VC.Webex.Services
{
    /// <summary>
    /// Stateless apart from the endpoint URLs, so one instance can serve any number of users, since
    /// the token is passed in on every call.
    /// </summary>
    public class MeetingService
    {
        /// <summary>
        /// Base for the people endpoints; the current-user lookup and both people searches append
        /// to it.
        /// </summary>
        private readonly string _apiPeopleUrl = "https://webexapis.com/v1/people";
        private readonly string _apiMeetingsUrl = "https://webexapis.com/v1/meetings";

        public async Task<string> GetUserEmail(string userAccessToken, int timeoutInSeconds = 120,
            CancellationToken cancellation = default(CancellationToken))
        {
            // The "/me" path asks for the person who owns the token, not a person chosen by id.
            var client = new RestClient(_apiPeopleUrl + $"/me");
            // RestSharp takes the timeout in milliseconds, so the default of 120 seconds becomes
            // 120000.
            client.Timeout = timeoutInSeconds * 1000;
            var request = new RestRequest(Method.GET);
            request.AddHeader("Authorization", "Bearer " + userAccessToken);
            request.AddHeader("Content-Type", "application/json");
            IRestResponse response = await client.ExecuteAsync(request, cancellation);
            // The body is parsed before the status is checked, because on failure the same JSON
            // carries the message and errors fields read below.
            dynamic result = JsonConvert.DeserializeObject(response.Content);

            if (!response.IsSuccessful)
            {
                // The error text starts with the top-level message, and each entry in errors adds
                // its description after a "\n\r" separator.
                var error = (string) result.message;
                if (result.errors != null)
                {
                    foreach (dynamic item in (JArray) result.errors)
                    {
                        error += "\n\r" + item.description;
                    }
                }
                throw new Exception(error);
            }

            // Only the first address in the emails array is returned; First() throws if that array
            // is empty.
            return (string) ((Newtonsoft.Json.Linq.JArray)result.emails).First();
        }

        public async Task<Meeting> GetMeetingFromLink(string userAccessToken, Uri link, int timeoutInSeconds = 120,
            CancellationToken cancellation = default(CancellationToken))
        {
            // The meeting link is URL-encoded so that its own query characters do not break the
            // weblink parameter.
            var client = new RestClient($"{_apiMeetingsUrl}?weblink={HttpUtility.UrlEncode(link.ToString())}");
            client.Timeout = timeoutInSeconds * 1000;
            var request = new RestRequest(Method.GET);
            request.AddHeader("Authorization", "Bearer " + userAccessToken);
            request.AddHeader("Content-Type", "application/json");
            IRestResponse response = await client.ExecuteAsync(request, cancellation);
            dynamic result = JsonConvert.DeserializeObject(response.Content);

            if (!response.IsSuccessful)
            {
                var error = (string) result.message;
                if (result.errors != null)
                {
                    foreach (dynamic item in (JArray) result.errors)
                    {
                        error += "\n\r" + item.description;
                    }
                }
                throw new Exception(error);
            }

            // A search with no match returns an empty items array, which yields null here instead
            // of an exception.
            var meetingInfo = (JObject) ((JArray) result.items).FirstOrDefault();
            if (meetingInfo == null)
            {
                return null;
            }

            return meetingInfo.ToObject<Meeting>();

        }

        public async Task<Meeting> CreateInstantMeeting(string userAccessToken, string subject, DateTime startTime,
            DateTime endTime, List<string> participantsEmail, int timeoutInSeconds = 120,
            CancellationToken cancellation = default(CancellationToken))
        {
            var client = new RestClient(_apiMeetingsUrl);
            client.Timeout = timeoutInSeconds * 1000;
            var request = new RestRequest(Method.POST);
            request.AddHeader("Authorization", "Bearer " + userAccessToken);
            request.AddHeader("Content-Type", "application/json");

            // The end time is adjusted twice, here and again when it is formatted. For a start of
            // 10:00 and an end of 10:05, the span is under 10 minutes, so the end becomes 10:11
            // and is sent as 10:11:30. For 10:00 to 11:00, the end gains 30 seconds here and 30
            // more below, so it is sent as 11:01:00.
            if((endTime-startTime).TotalMinutes < 10)
            {
                endTime = startTime.AddMinutes(11);
            }
            else
            {
                endTime = endTime.AddSeconds(30);
            }

            // The title is cut to its first 128 characters; shorter subjects pass unchanged.
            string title = (subject.Length > 128 ? subject.Substring(0,128) : subject);
            // The start is sent one minute after the given time. The "zzz" specifier appends the
            // local UTC offset, such as +02:00, so the server receives an absolute time.
            string startTimeFmt = startTime.AddMinutes(1).ToString("yyyy-MM-ddTHH:mm:sszzz");
            string endTimeFmt = endTime.AddSeconds(30).ToString("yyyy-MM-ddTHH:mm:sszzz");
            bool allowAnyUserToBeCoHost = false;
            bool recordingAutoDelete = false;
            
            
            // Anonymous-type member names become the JSON keys. When participantsEmail is null,
            // invitees is serialized as null; otherwise each address becomes an object with a
            // single email field.
            var body = new
            {
                title,
                start = startTimeFmt,
                end = endTimeFmt,
                allowAnyUserToBeCoHost,
                recordingAutoDelete,
                invitees = participantsEmail?.Select(e => new {email = e})
            };
            
            var json = JsonConvert.SerializeObject(body);

            request.AddParameter("application/json", json, ParameterType.RequestBody);
            IRestResponse response = await client.ExecuteAsync(request, cancellation);
            dynamic result = JsonConvert.DeserializeObject(response.Content);

            if (!response.IsSuccessful)
            {
                var error = (string) result.message;
                if (result.errors != null)
                {
                    foreach (dynamic item in (JArray) result.errors)
                    {
                        error += "\n\r" + item.description;
                    }
                }
                throw new Exception(error);
            }

            // The created meeting is read from the whole response body rather than from an items
            // array.
            return JsonConvert.DeserializeObject<Meeting>(response.Content);
        }
        
        
        /// <summary>
        /// The default timeout here is 10 seconds instead of 120. The sendEmail=false query deletes
        /// the meeting without notifying invitees.
        /// </summary>
        public async Task EndMeeting(string userAccessToken, string meetingId, int timeoutInSeconds = 10,
            CancellationToken cancellation = default(CancellationToken))
        {
            var client = new RestClient(_apiMeetingsUrl + "/" + meetingId + "?sendEmail=false");
            client.Timeout = timeoutInSeconds * 1000;
            var request = new RestRequest(Method.DELETE);
            request.AddHeader("Authorization", "Bearer " + userAccessToken);
            request.AddHeader("Content-Type", "application/json");
            IRestResponse response = await client.ExecuteAsync(request, cancellation);
            dynamic result = JsonConvert.DeserializeObject(response.Content);

            if (!response.IsSuccessful)
            {
                var error = (string) result.message;
                if (result.errors != null)
                {
                    foreach (dynamic item in (JArray) result.errors)
                    {
                        error += "\n\r" + item.description;
                    }
                }

                throw new Exception(error);
            }
        }

        /// <summary>
        /// Runs two separate searches, first by display name and then by email, and appends both
        /// result sets to one list. A person matched by both searches appears twice. A failed
        /// search adds nothing and does not stop the other.
        /// </summary>
        public async Task<List<People>> ListPeople(string userAccessToken, string search, int timeoutInSeconds = 120,
            CancellationToken cancellation = default(CancellationToken))
        {
            List<People> result = new List<People>();
            
            var client = new RestClient(_apiPeopleUrl + $"?displayName={HttpUtility.UrlEncode(search)}");
            client.Timeout = timeoutInSeconds * 1000;
            var request = new RestRequest(Method.GET);
            request.AddHeader("Authorization", "Bearer " + userAccessToken);
            request.AddHeader("Content-Type", "application/json");
            IRestResponse response = await client.ExecuteAsync(request, cancellation);
            dynamic result1 = JsonConvert.DeserializeObject(response.Content);

            if (!response.IsSuccessful)
            {
                // The error text is assembled here but not raised, so a failed display-name lookup
                // leaves the list unchanged.
                var error = (string) result1.message;
                if (result1.errors != null)
                {
                    foreach (dynamic item in (JArray) result1.errors)
                    {
                        error += "\n\r" + item.description;
                    }
                }
            }
            else
            {
                var people = ((JArray) result1.items).ToObject<List<People>>();
                result.AddRange(people);
            }

            // The same search string is reused as an exact email filter, so a full address that
            // matches no display name can still find a person.
            var client2 = new RestClient(_apiPeopleUrl + $"?email={HttpUtility.UrlEncode(search)}");
            client2.Timeout = timeoutInSeconds * 1000;
            request = new RestRequest(Method.GET);
            request.AddHeader("Authorization", "Bearer " + userAccessToken);
            request.AddHeader("Content-Type", "application/json");
            IRestResponse response2 = await client2.ExecuteAsync(request, cancellation);
            dynamic result2 = JsonConvert.DeserializeObject(response2.Content);

            if (!response2.IsSuccessful)
            {
                var error = (string) result2.message;
                if (result2.errors != null)
                {
                    foreach (dynamic item in (JArray) result2.errors)
                    {
                        error += "\n\r" + item.description;
                    }
                }
            }
            else
            {
                // The email results are appended after any display-name results, which keeps that
                // order in the returned list.
                var people = ((JArray) result2.items).ToObject<List<People>>();
                result.AddRange(people);
            }
            
            // When both searches fail, the list comes back empty rather than null.
            return result;
        }
    }
}
