// Stand-in for the Zoom Windows SDK .NET wrapper (ZOOM_SDK_DOTNET_WRAP, a native SDK, not served): Application key and secret for the SDK authentication.
namespace ZOOM_SDK_DOTNET_WRAP
{
    /// <summary>
    /// Application key and secret for the SDK authentication.
    /// </summary>
    public class AuthParam
    {
        public string appKey { get; set; }

        public string appSecret { get; set; }
    }
}
