// Stand-in for the Zoom Windows SDK .NET wrapper (ZOOM_SDK_DOTNET_WRAP, a native SDK, not served): Join parameters of a user that is not logged in.
namespace ZOOM_SDK_DOTNET_WRAP
{
    /// <summary>
    /// Join parameters of a user that is not logged in.
    /// </summary>
    public class JoinParam4WithoutLogin
    {
        public ulong meetingNumber { get; set; }

        public string userZAK { get; set; }

        public string userName { get; set; }

        public string psw { get; set; }

        public bool isAudioOff { get; set; }

        public bool isVideoOff { get; set; }
    }
}
