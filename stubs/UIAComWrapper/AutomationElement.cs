// Stand-in for UIAComWrapper's AutomationElement: a managed face over the native UI Automation element
// (Interop.UIAutomationClient), with the members Galvitia.Service calls.
using System;
using System.Runtime.InteropServices;
using Interop.UIAutomationClient;

namespace UIAComWrapper
{
    public sealed class AutomationElement
    {
        private const int UIA_E_ELEMENTNOTAVAILABLE = unchecked((int)0x80040201);

        public static readonly AutomationProperty NameProperty = new AutomationProperty(UIA_PropertyIds.UIA_NamePropertyId);
        public static readonly AutomationProperty ClassNameProperty = new AutomationProperty(UIA_PropertyIds.UIA_ClassNamePropertyId);
        public static readonly AutomationProperty ControlTypeProperty = new AutomationProperty(UIA_PropertyIds.UIA_ControlTypePropertyId);
        public static readonly AutomationProperty AutomationIdProperty = new AutomationProperty(UIA_PropertyIds.UIA_AutomationIdPropertyId);

        internal AutomationElement(IUIAutomationElement native)
        {
            Native = native;
        }

        internal IUIAutomationElement Native { get; }

        public static AutomationElement RootElement => Call(() => Wrap(Automation.Uia.GetRootElement()));

        public AutomationElementInformation Current => new AutomationElementInformation(this);

        public static AutomationElement FromHandle(IntPtr hwnd) => Call(() => Wrap(Automation.Uia.ElementFromHandle(hwnd)));

        public AutomationElement FindFirst(TreeScope scope, Condition condition) =>
            Call(() => Wrap(Native.FindFirst((global::Interop.UIAutomationClient.TreeScope)scope, condition.Native)));

        public AutomationElementCollection FindAll(TreeScope scope, Condition condition) =>
            Call(() => new AutomationElementCollection(Native.FindAll((global::Interop.UIAutomationClient.TreeScope)scope, condition.Native)));

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            var native = Call(() => Native.GetCurrentPattern(pattern.Id));
            patternObject = native == null ? null : pattern.Wrap(native);
            return patternObject != null;
        }

        public void SetFocus() => Call(() => { Native.SetFocus(); return 0; });

        /// <summary>
        /// Gives a whole-pixel System.Drawing.Point here, while System.Windows.Automation gives a
        /// System.Windows.Point of doubles.
        /// </summary>
        public bool TryGetClickablePoint(out System.Drawing.Point pt)
        {
            var got = Call(() => Native.GetClickablePoint(out var p) != 0 ? new System.Drawing.Point(p.x, p.y) : (System.Drawing.Point?)null);
            pt = got ?? System.Drawing.Point.Empty;
            return got.HasValue;
        }

        internal static AutomationElement Wrap(IUIAutomationElement native) => native == null ? null : new AutomationElement(native);

        /// <summary>
        /// Runs a native call, turning UIA's "element not available" failure into ElementNotAvailableException.
        /// </summary>
        internal static T Call<T>(Func<T> call)
        {
            try
            {
                return call();
            }
            catch (COMException ex) when (ex.HResult == UIA_E_ELEMENTNOTAVAILABLE)
            {
                throw new ElementNotAvailableException(ex);
            }
        }
    }
}
