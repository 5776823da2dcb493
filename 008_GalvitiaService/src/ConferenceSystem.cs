/*
 * Describes one online conference system as a JSON record; the type and description must be
 * present when deserializing, while the host URL and its regex are optional.
 */
using Newtonsoft.Json;

using Galvitia.State.Enum;

namespace Galvitia.Service
{
    public class ConferenceSystem
    {
        #region Public Propert(ies)

        [JsonProperty(PropertyName = "type", Required = Required.Always)]
        public ConferenceSystemType Type { get; set; }

        [JsonProperty(PropertyName = "description", Required = Required.Always)]
        public string Description { get; set; }

        /// <summary>
        /// The meeting-link scan in ExchangeServiceManager matches a link when the link's
        /// lowercased host contains this value.
        /// </summary>
        [JsonProperty(PropertyName = "hostUrl", Required = Required.Default)]
        public string HostUrl { get; set; }

        [JsonProperty(PropertyName = "hostUrlRegex", Required = Required.Default)]
        public string HostUrlRegex { get; set; }

        #endregion
    }
}
