// Stand-in for the Zoom Windows SDK .NET wrapper (ZOOM_SDK_DOTNET_WRAP, a native SDK, not served): Start parameters of a user that is not logged in.
namespace ZOOM_SDK_DOTNET_WRAP
{
    /// <summary>
    /// Start parameters of a user that is not logged in.
    /// </summary>
    public class StartParam4WithoutLogin
    {
        public ulong meetingNumber { get; set; }

        public string userZAK { get; set; }

        public string userName { get; set; }

        public ZoomUserType zoomuserType { get; set; }
    }
}
