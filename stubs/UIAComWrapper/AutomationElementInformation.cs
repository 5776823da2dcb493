// Stand-in for UIAComWrapper's AutomationElement.Current: reads the element's current properties from UI Automation.
using System.Drawing;

namespace UIAComWrapper
{
    public struct AutomationElementInformation
    {
        private readonly AutomationElement _element;

        internal AutomationElementInformation(AutomationElement element)
        {
            _element = element;
        }

        public string Name => Read(e => e.Native.CurrentName);

        public string ClassName => Read(e => e.Native.CurrentClassName);

        public string AutomationId => Read(e => e.Native.CurrentAutomationId);

        public string AriaRole => Read(e => e.Native.CurrentAriaRole);

        public bool IsEnabled => Read(e => e.Native.CurrentIsEnabled != 0);

        public int NativeWindowHandle => Read(e => e.Native.CurrentNativeWindowHandle.ToInt32());

        public int ProcessId => Read(e => e.Native.CurrentProcessId);

        public ControlType ControlType => Read(e => ControlType.LookupById(e.Native.CurrentControlType));

        /// <summary>
        /// A System.Drawing.Rectangle of whole pixels here, while the library gives a
        /// System.Windows.Rect.
        /// </summary>
        public Rectangle BoundingRectangle => Read(e =>
        {
            var r = e.Native.CurrentBoundingRectangle;
            return Rectangle.FromLTRB(r.left, r.top, r.right, r.bottom);
        });

        private T Read<T>(System.Func<AutomationElement, T> read)
        {
            var element = _element;
            return AutomationElement.Call(() => read(element));
        }
    }
}
