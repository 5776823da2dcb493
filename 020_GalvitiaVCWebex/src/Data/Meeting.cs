namespace Galvitia.VC.Webex.Data
{
    public class Meeting
    {
        public string Id { get; set; }

        public string WebLink { get; set; }
    }
}
