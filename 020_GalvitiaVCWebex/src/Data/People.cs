using System.Collections.Generic;

namespace Galvitia.VC.Webex.Data
{
    /// <summary>
    /// A person as the Webex people API lists them.
    /// </summary>
    public class People
    {
        public string Id { get; set; }

        public string DisplayName { get; set; }

        public List<string> Emails { get; set; }
    }
}
