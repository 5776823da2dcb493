using Newtonsoft.Json;

namespace Galvitia.Service.Cloud
{
    public class ADManagerTeams : ADManagerItem
    {
        public override ADItemType Type => ADItemType.Teams;

        /// <summary>
        /// A team's name comes as "displayName" in Graph's joinedTeams list.
        /// </summary>
        [JsonProperty("displayName")]
        public override string Name { get; set; }
    }
}
