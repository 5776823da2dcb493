// Stand-in for the whiteboard host SDK: the body of a Graph createLink call.
using System;
using Newtonsoft.Json;

namespace WhiteboardBase
{
    public class CreateLinkRequest
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("scope")]
        public string Scope { get; set; }

        [JsonProperty("expirationDateTime")]
        public DateTime ExpirationDateTime { get; set; }
    }
}
