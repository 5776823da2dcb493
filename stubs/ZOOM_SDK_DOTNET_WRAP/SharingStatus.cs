// Stand-in for the Zoom Windows SDK .NET wrapper (ZOOM_SDK_DOTNET_WRAP, a native SDK, not served): state of a screen share.
namespace ZOOM_SDK_DOTNET_WRAP
{
    /// <summary>
    /// The state of a screen share.
    /// </summary>
    public enum SharingStatus
    {
        Sharing_Self_Send_Begin,
        Sharing_Self_Send_End,
        Sharing_Other_Share_Begin,
        Sharing_Other_Share_End,
    }
}
