// Stand-in for the whiteboard host SDK: this machine's hardware id, which is Galvitia.Core.UHWIDEngine's.
namespace WhiteboardBase
{
    public static class UHWIDEngine
    {
        public static string UID => Galvitia.Core.UHWIDEngine.UID;
    }
}
