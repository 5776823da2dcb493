// Stand-in for the Zoom Windows SDK .NET wrapper (ZOOM_SDK_DOTNET_WRAP, a native SDK, not served): audio state of a participant.
namespace ZOOM_SDK_DOTNET_WRAP
{
    /// <summary>
    /// The audio state of a participant.
    /// </summary>
    public enum AudioStatus
    {
        Audio_Muted,
        Audio_UnMuted,
    }
}
