// Stand-in for UIAComWrapper's TreeWalker: UI Automation's control-view walker.
using Interop.UIAutomationClient;

namespace UIAComWrapper
{
    public sealed class TreeWalker
    {
        private readonly IUIAutomationTreeWalker _native;

        private TreeWalker(IUIAutomationTreeWalker native)
        {
            _native = native;
        }

        public static TreeWalker ControlViewWalker => new TreeWalker(Automation.Uia.ControlViewWalker);

        public AutomationElement GetFirstChild(AutomationElement element) =>
            AutomationElement.Call(() => AutomationElement.Wrap(_native.GetFirstChildElement(element.Native)));

        public AutomationElement GetNextSibling(AutomationElement element) =>
            AutomationElement.Call(() => AutomationElement.Wrap(_native.GetNextSiblingElement(element.Native)));

        public AutomationElement GetParent(AutomationElement element) =>
            AutomationElement.Call(() => AutomationElement.Wrap(_native.GetParentElement(element.Native)));
    }
}
