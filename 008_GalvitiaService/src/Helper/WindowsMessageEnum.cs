namespace Galvitia.Service.Helper
{
    /// <summary>
    /// Window messages sent to other programs' windows.
    /// </summary>
    public enum WindowsMessageEnum : uint
    {
        CLOSE = 0x0010
    }
}
