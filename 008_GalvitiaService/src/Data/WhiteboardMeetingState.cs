/*
 * Plain set of flags for a whiteboard meeting: local, has data, busy, can save, and the initial
 * can-save value.
 */
namespace Galvitia.Service.Data
{
    public class WhiteboardMeetingState
    {
        public bool IsLocal { get; set; }
        public bool HasData { get; set; }
        public bool IsBusy { get; set; }
        public bool CanSave { get; set; }
        public bool InitialCanSave { get; set; }
    }
}
