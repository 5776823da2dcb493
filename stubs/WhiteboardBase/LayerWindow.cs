// Stand-in for the whiteboard host SDK: the host's whiteboard layer window.
using System;

namespace WhiteboardBase
{
    public class LayerWindow : BaseWindow
    {
        /// <summary>
        /// Plain: whether the meeting holds whiteboard content; the stand-in has none.
        /// </summary>
        public static (bool hasElementsOrNotes, int pageCount) MeetingHasData(Meeting meeting) => (false, 0);
    }
}
