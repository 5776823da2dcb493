// Stand-in for the Zoom Windows SDK .NET wrapper (ZOOM_SDK_DOTNET_WRAP, a native SDK, not served): account of a logged-in user.
namespace ZOOM_SDK_DOTNET_WRAP
{
    /// <summary>
    /// Account of a logged-in user (never logged in here).
    /// </summary>
    public interface IAccountInfo
    {
    }
}
