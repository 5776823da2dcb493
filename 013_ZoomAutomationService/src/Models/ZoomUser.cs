/*
 * Describes a user record read with Newtonsoft.Json, mapping snake_case JSON keys to properties
 * and deriving a display name from them.
 */
using Newtonsoft.Json;

namespace ZoomAutomationService.Models
{
    public class ZoomUser
    {
        /// <summary>
        /// Read-only, computed from other fields. For example, FirstName "Ann" and LastName null
        /// give "Ann". If both names are missing, the trimmed result is empty and Email is returned
        /// instead, which may itself be null.
        /// </summary>
        public string DisplayName
        {
            get
            {
                var firstLastName = $"{FirstName} {LastName}".Trim();
                if (!string.IsNullOrEmpty(firstLastName))
                    return firstLastName;
                return Email;
            }
        }

        public string Email { get; set; }

        public string Id { get; set; }

        [JsonProperty("first_name")]
        public string FirstName { get; set; }

        [JsonProperty("last_name")]
        public string LastName { get; set; }

        [JsonProperty("personal_meeting_url")]
        public string PersonalMeetingUrl { get; set; }

        [JsonProperty("pmi")]
        public long PersonalMeetingId { get; set; }

        [JsonProperty("account_id")]
        public string AccountId { get; set; }
    }
}
