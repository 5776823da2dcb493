/*
 * Plain request and settings shapes with public properties and no behavior of their own, used to
 * carry values between callers and the service.
 */
namespace ZoomAutomationService.Models
{
    public class ToggleShareRequest
    {
        public string MonitorId { get; set; }
        /// <summary>
        /// Nullable, so a request can leave the value unset, which is distinct from an explicit
        /// false.
        /// </summary>
        public bool? Value { get; set; }
    }
    public class ZoomSettings
    {
        public string RoomName { get; set; }

        public bool EnableDualScreenMode { get; set; }
    }

    public class CreateMeetingRequest
    {
        /// <summary>
        /// Unsigned 64-bit, so a meeting number can never be negative.
        /// </summary>
        public ulong MeetingNumber { get; set; }
        public string AccessToken { get; set; }
    }

    public class InitializeRequest
    {
        public string AppKey { get; set; }

        public string AppSecret { get; set; }

        /// <summary>
        /// Mirrors ZoomSettings.RoomName and EnableDualScreenMode alongside the app credentials.
        /// </summary>
        public string RoomName { get; set; }

        public bool EnableDualScreenMode { get; set; }
    }

    public class JoinMeetingRequest
    {
        public ulong MeetingNumber { get; set; }

        public string MeetingPassword { get; set; }

        public string AccessToken { get; set; }
    }
}
