// Stand-in for the Zoom Windows SDK .NET wrapper (ZOOM_SDK_DOTNET_WRAP, a native SDK, not served): Parameters for starting a meeting.
namespace ZOOM_SDK_DOTNET_WRAP
{
    /// <summary>
    /// Parameters for starting a meeting.
    /// </summary>
    public class StartParam
    {
        public SDKUserType userType { get; set; }

        public StartParam4WithoutLogin withoutloginStart { get; set; }
    }
}
