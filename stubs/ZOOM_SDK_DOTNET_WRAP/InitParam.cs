// Stand-in for the Zoom Windows SDK .NET wrapper (ZOOM_SDK_DOTNET_WRAP, a native SDK, not served): Parameters of the SDK initialization.
namespace ZOOM_SDK_DOTNET_WRAP
{
    /// <summary>
    /// Parameters of the SDK initialization.
    /// </summary>
    public class InitParam
    {
        public string web_domain { get; set; }
    }
}
