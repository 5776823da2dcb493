using Newtonsoft.Json;

namespace Galvitia.Service.Cloud
{
    /// <summary>
    /// The signed-in user of a cloud service, read from Graph's /me or built from Dropbox's account.
    /// </summary>
    public class ADUser
    {
        public string Id { get; set; }

        public string DisplayName { get; set; }

        [JsonProperty("mail")]
        public string Email { get; set; }

        /// <summary>
        /// Set when the user came from a token handed in from outside rather than this service's own sign-in.
        /// </summary>
        public bool IsExternal { get; set; }
    }
}
