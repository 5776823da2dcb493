using Newtonsoft.Json;

namespace Galvitia.VC.Zoom.Data
{
   /// <summary>
   /// Only the id and join link of the meeting response are mapped; other fields are dropped.
   /// </summary>
   public class Meeting
   {
      [JsonProperty("id")]
      public long Id { get; set; }

      [JsonProperty("join_url")]
      public string JoinUrl { get; set; }
   }
}
