// Stand-in for UIAComWrapper's event handler delegates and event argument types.
using System;
using Interop.UIAutomationClient;

namespace UIAComWrapper
{
    public delegate void AutomationEventHandler(object sender, AutomationEventArgs e);

    public delegate void StructureChangedEventHandler(object sender, StructureChangedEventArgs e);

    public delegate void AutomationFocusChangedEventHandler(object sender, AutomationFocusChangedEventArgs e);

    public class AutomationEventArgs : EventArgs
    {
        public AutomationEventArgs(AutomationEvent eventId)
        {
            EventId = eventId;
        }

        public AutomationEvent EventId { get; }
    }

    public sealed class StructureChangedEventArgs : EventArgs
    {
        public StructureChangedEventArgs(StructureChangeType structureChangeType, int[] runtimeId)
        {
            StructureChangeType = structureChangeType;
            RuntimeId = runtimeId;
        }

        public StructureChangeType StructureChangeType { get; }

        public int[] RuntimeId { get; }
    }

    /// <summary>
    /// Carries no ObjectId or ChildId here, unlike the library's focus-changed arguments.
    /// </summary>
    public sealed class AutomationFocusChangedEventArgs : EventArgs
    {
    }
}
