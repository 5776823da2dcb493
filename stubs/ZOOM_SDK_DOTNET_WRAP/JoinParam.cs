// Stand-in for the Zoom Windows SDK .NET wrapper (ZOOM_SDK_DOTNET_WRAP, a native SDK, not served): Parameters for joining a meeting.
namespace ZOOM_SDK_DOTNET_WRAP
{
    /// <summary>
    /// Parameters for joining a meeting.
    /// </summary>
    public class JoinParam
    {
        public SDKUserType userType { get; set; }

        public JoinParam4WithoutLogin withoutloginJoin { get; set; }
    }
}
