using Newtonsoft.Json;

namespace Galvitia.VC.Zoom.Data
{
   /// <summary>
   /// A Zoom contact, as the contacts search returns it and as a meeting registrant is sent.
   /// </summary>
   public class User
   {
      [JsonProperty("id")]
      public string Id { get; set; }

      [JsonProperty("first_name")]
      public string FirstName { get; set; }

      [JsonProperty("last_name")]
      public string LastName { get; set; }

      [JsonProperty("email")]
      public string Email { get; set; }
   }
}
