// Stand-in for the Zoom Windows SDK .NET wrapper (ZOOM_SDK_DOTNET_WRAP, a native SDK, not served): result of the SDK authentication.
namespace ZOOM_SDK_DOTNET_WRAP
{
    /// <summary>
    /// The result of the SDK authentication.
    /// </summary>
    public enum AuthResult
    {
        AUTHRET_SUCCESS,
    }
}
