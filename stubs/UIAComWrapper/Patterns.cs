// Stand-in for UIAComWrapper's control patterns (Invoke, Toggle, Value, Window, LegacyIAccessible), handing on to
// the native UI Automation patterns.
using Interop.UIAutomationClient;

namespace UIAComWrapper
{
    public sealed class InvokePattern
    {
        public static readonly AutomationPattern Pattern =
            new AutomationPattern(UIA_PatternIds.UIA_InvokePatternId, p => new InvokePattern((IUIAutomationInvokePattern)p));

        private readonly IUIAutomationInvokePattern _native;

        private InvokePattern(IUIAutomationInvokePattern native)
        {
            _native = native;
        }

        public void Invoke() => AutomationElement.Call(() => { _native.Invoke(); return 0; });
    }

    public enum ToggleState
    {
        Off = 0,
        On = 1,
        Indeterminate = 2,
    }

    public sealed class TogglePattern
    {
        public static readonly AutomationPattern Pattern =
            new AutomationPattern(UIA_PatternIds.UIA_TogglePatternId, p => new TogglePattern((IUIAutomationTogglePattern)p));

        private readonly IUIAutomationTogglePattern _native;

        private TogglePattern(IUIAutomationTogglePattern native)
        {
            _native = native;
        }

        public TogglePattern Current => this;

        public ToggleState ToggleState => AutomationElement.Call(() => (ToggleState)(int)_native.CurrentToggleState);

        public void Toggle() => AutomationElement.Call(() => { _native.Toggle(); return 0; });
    }

    public sealed class ValuePattern
    {
        public static readonly AutomationPattern Pattern =
            new AutomationPattern(UIA_PatternIds.UIA_ValuePatternId, p => new ValuePattern((IUIAutomationValuePattern)p));

        private readonly IUIAutomationValuePattern _native;

        private ValuePattern(IUIAutomationValuePattern native)
        {
            _native = native;
        }

        public ValuePattern Current => this;

        public string Value => AutomationElement.Call(() => _native.CurrentValue);

        public void SetValue(string value) => AutomationElement.Call(() => { _native.SetValue(value); return 0; });
    }

    /// <summary>
    /// Holds only the two events here, while the library's WindowPattern is also a pattern object
    /// with Close and visual state members.
    /// </summary>
    public static class WindowPattern
    {
        public static readonly AutomationEvent WindowOpenedEvent = new AutomationEvent(UIA_EventIds.UIA_Window_WindowOpenedEventId);

        public static readonly AutomationEvent WindowClosedEvent = new AutomationEvent(UIA_EventIds.UIA_Window_WindowClosedEventId);
    }

    public sealed class LegacyIAccessiblePattern
    {
        public static readonly AutomationPattern Pattern =
            new AutomationPattern(UIA_PatternIds.UIA_LegacyIAccessiblePatternId, p => new LegacyIAccessiblePattern((IUIAutomationLegacyIAccessiblePattern)p));

        private readonly IUIAutomationLegacyIAccessiblePattern _native;

        private LegacyIAccessiblePattern(IUIAutomationLegacyIAccessiblePattern native)
        {
            _native = native;
        }

        public void DoDefaultAction() => AutomationElement.Call(() => { _native.DoDefaultAction(); return 0; });
    }
}
