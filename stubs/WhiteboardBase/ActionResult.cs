// Stand-in for the whiteboard host SDK: the outcome of a host action.
using System;

namespace WhiteboardBase
{
    public class ActionResult<T>
    {
        public T Result { get; set; }

        public Exception Error { get; set; }
    }
}
