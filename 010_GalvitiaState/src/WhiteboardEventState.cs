/*
 * An event kind with an optional object parameter that defaults to null; both are fixed at
 * construction, and readers must cast Parameter themselves.
 */
using Galvitia.State.Enum;

namespace Galvitia.State
{
    public class WhiteboardEventState 
    {
        public WhiteboardEventType EventType { get; }

        public object Parameter { get; }

        public WhiteboardEventState(WhiteboardEventType eventType, object parameter = null)
        {
            this.EventType = eventType;
            Parameter = parameter;
        }
    }
}
