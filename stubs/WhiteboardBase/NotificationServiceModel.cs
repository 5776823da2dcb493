// Stand-in for the whiteboard host SDK: the account of the notification service.
namespace WhiteboardBase
{
    public class NotificationServiceModel
    {
        public string Server { get; set; }

        public string User { get; set; }

        public string Password { get; set; }

        public string ClientId { get; set; }

        public string ClientSecret { get; set; }
    }
}
