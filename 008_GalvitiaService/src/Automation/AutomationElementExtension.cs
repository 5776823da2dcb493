/*
 * Extension methods that search a UI Automation tree and act on the elements they find. There are
 * two search styles. Control-view tree walks are driven by a caller predicate, limited by depth,
 * and swallow any exception. FindFirst/FindAll queries are built from optional property filters by
 * BuildCondition. The pattern helpers each accept a possibly null element, try to get one control
 * pattern, and report through a bool (or an empty string) whether the pattern existed and was
 * used. GetAccessibility opens the accessible object behind a window handle and queries services
 * on it, logging the first two return codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UIAComWrapper;
using Galvitia.Core;

namespace Galvitia.Service.Automation
{
    using Galvitia.Service.Helper;
    /// <summary>
    /// Extension helpers over UI Automation elements; the Find helpers build an AND of
    /// whichever filters are non-null.
    /// </summary>
    internal static class AutomationElementExtension
    {
        /// <summary>
        /// Depth-first, pre-order search of the control view: each child is tested before its own
        /// subtree, and then its next sibling is tested. A non-null predicate result marks a match,
        /// but the element itself is returned, not that result. An exception inside one level ends
        /// that level's loop and gives null there, while the calling level keeps walking its own
        /// siblings.
        /// </summary>
        public static AutomationElement GetTreeWalkerFirstDescendant(this AutomationElement root, int depth, Func<AutomationElement, AutomationElement> condition)
        {
            // The depth counts the root itself. With depth 3 this becomes 2, the recursive call
            // turns it into 1, and the call after that reaches 0 and stops, so only children and
            // grandchildren are searched; depth 1 searches nothing.
            if (--depth > 0)
            {
                try
                {
                    var tw = TreeWalker.ControlViewWalker;
                    var el = tw.GetFirstChild(root);
                    while (el != null)
                    {
                        if (condition(el) != null)
                        {
                            return el;
                        }
                        var sub = GetTreeWalkerFirstDescendant(el, depth, condition);
                        if (sub != null)
                        {
                            return sub;
                        }
                        el = tw.GetNextSibling(el);
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the accessible object for hWnd, queries it for a service-provider interface, and
        /// asks that provider for the service with the IID_IAccessible2 identifier. The element e
        /// is never read and nothing is returned; the first two return codes go to the debug log.
        /// </summary>
        public static void GetAccessibility(this AutomationElement e, IntPtr hWnd)
        {
            var IID_IAccessibleServiceProvider = new Guid("618736E0-3C3D-11CF-810C-00AA00389B71");
            IntPtr ptrWin = IntPtr.Zero;
            int res = Interop.AccessibleObjectFromWindow(hWnd, 0xfffffffc, IID_IAccessibleServiceProvider.ToByteArray(), out ptrWin);
            Logger.Debug("GetIAccessible2 AccessibleObjectFromWindow: " + (res == 0 ? "OK" : res.ToString()));

            var IID_IServiceProvider = new Guid("6d5140c1-7436-11ce-8034-00aa006009fa");
            IntPtr pServiceProvider = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(Guid)));
            int hResult = Marshal.QueryInterface(ptrWin, ref IID_IServiceProvider, out pServiceProvider);
            Logger.Debug("GetIAccessible2 ServiceProvider: " + (hResult == 0 ? "OK" : hResult.ToString()));

            var win = (Interop.IServiceProvider)Marshal.GetTypedObjectForIUnknown(pServiceProvider, typeof(Accessibility.IAccessible));

            IntPtr iaccess = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(IntPtr)));
            Guid IID_IAccessible2 = new Guid(0xE89F726Eu, 0xC4F4, 0x4c19, 0xbb, 0x19, 0xb6, 0x47, 0xD7, 0xFA, 0x84, 0x78);
            win.QueryService(ref IID_IAccessible2, ref IID_IAccessible2, out iaccess);

            // Only the service provider wrapper and the window object are released here.
            Marshal.FinalReleaseComObject(win);
            if (ptrWin != IntPtr.Zero)
            {
                Marshal.Release(ptrWin);
            }
        }

        /// <summary>
        /// Like <see cref="GetTreeWalkerFirstDescendant"/>, but the last match in document order.
        /// </summary>
        public static AutomationElement GetTreeWalkerLastDescendant(this AutomationElement root, int depth, Func<AutomationElement, AutomationElement> condition)
        {
            // The whole list within the depth is built before the last entry is taken, so the full
            // subtree is walked even when a match appears early.
            return root.GetTreeWalkerDescendants(depth, condition).LastOrDefault();
        }

        /// <summary>
        /// Every element within the depth (counted as in <see cref="GetTreeWalkerFirstDescendant"/>)
        /// for which the condition gives non-null, depth-first. Any UIA exception ends that level.
        /// </summary>
        public static IEnumerable<AutomationElement> GetTreeWalkerDescendants(this AutomationElement root, int depth, Func<AutomationElement, AutomationElement> condition)
        {
            // The list is declared outside the try, so matches gathered before an exception are
            // still returned.
            var found = new List<AutomationElement>();
            if (--depth > 0)
            {
                try
                {
                    var tw = TreeWalker.ControlViewWalker;
                    var el = tw.GetFirstChild(root);
                    while (el != null)
                    {
                        if (condition(el) != null)
                        {
                            found.Add(el);
                        }
                        // Subtree matches are appended right after their parent, which keeps
                        // pre-order: parent, then its descendants, then the next sibling.
                        found.AddRange(GetTreeWalkerDescendants(el, depth, condition));
                        el = tw.GetNextSibling(el);
                    }
                }
                catch
                {
                }
            }

            return found;
        }

        /// <summary>
        /// The nearest ancestor for which the condition gives non-null, or null.
        /// </summary>
        public static AutomationElement GetTreeWalkerFirstParent(this AutomationElement element, Func<AutomationElement, AutomationElement> condition)
        {
            try
            {
                var tw = TreeWalker.ControlViewWalker;
                // The walk starts at the parent, so the element itself is never tested, and it
                // ends at the root, whose parent is null.
                for (var el = tw.GetParent(element); el != null; el = tw.GetParent(el))
                {
                    if (condition(el) != null)
                    {
                        return el;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Returns true only when a toggle was actually performed; an element that is already On,
        /// or that lacks the pattern, gives false.
        /// </summary>
        public static bool ToggleOn(this AutomationElement element)
        {
            return element.Toggle(true);
        }

        public static bool DoDefaultAction(this AutomationElement element)
        {
            // Runs the element's legacy accessibility default action; false means the element is
            // null or lacks that pattern.
            if (element != null && element.TryGetCurrentPattern(LegacyIAccessiblePattern.Pattern, out var pattern))
            {
                (pattern as LegacyIAccessiblePattern).DoDefaultAction();
                return true;
            }

            return false;
        }

        public static bool Invoke(this AutomationElement element)
        {
            if (element != null && element.TryGetCurrentPattern(InvokePattern.Pattern, out var pattern))
            {
                (pattern as InvokePattern).Invoke();
                return true;
            }

            return false;
        }

        public static bool Toggle(this AutomationElement element)
        {
            if (element != null && element.TryGetCurrentPattern(TogglePattern.Pattern, out var pattern))
            {
                (pattern as TogglePattern).Toggle();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Toggles once, and only when the current state is the opposite of the wanted one. An
        /// unchanged state, an Indeterminate state or a missing pattern all give false, so false
        /// does not by itself mean an error.
        /// </summary>
        public static bool Toggle(this AutomationElement element, bool activate)
        {
            if (element != null && element.TryGetCurrentPattern(TogglePattern.Pattern, out var pattern))
            {
                var togglePattern = pattern as TogglePattern;
                if (togglePattern.Current.ToggleState == ToggleState.On && !activate)
                {
                    togglePattern.Toggle();
                    return true;
                }
                else if (togglePattern.Current.ToggleState == ToggleState.Off && activate)
                {
                    togglePattern.Toggle();
                    return true;
                }
            }

            return false;
        }

        public static bool SetValue(this AutomationElement element, string value)
        {
            if (element != null && element.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern))
            {
                (pattern as ValuePattern).SetValue(value);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns an empty string, not null, when there is no element or no ValuePattern, so
        /// callers such as GetDocumentElement can call Contains on the result directly.
        /// </summary>
        public static string TryGetValue(this AutomationElement element)
        {
            if (element != null && element.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern))
            {
                var vp = pattern as ValuePattern;
                if (vp != null)
                {
                    return vp.Current.Value;
                }
            }

            return string.Empty;
        }
        public static AutomationElement FindFirstDescendant(this AutomationElement parent, string className = null, string name = null, ControlType controlType = null, string automationId = null)
        {
            var cond = BuildCondition(className, name, controlType, automationId);

            // Searches every descendant but not the element itself.
            return parent.FindFirst(TreeScope.Descendants, cond);
        }

        public static AutomationElement FindFirstChildren(this AutomationElement parent, string className = null, string name = null,  ControlType controlType = null, string automationId = null)
        {
            var cond = BuildCondition(className, name, controlType, automationId);

            // A null parent gives null instead of throwing.
            return parent?.FindFirst(TreeScope.Children, cond);
        }

        public static IEnumerable<AutomationElement> FindAllDescendants(this AutomationElement parent, string className = null, string name = null, ControlType controlType = null, string automationId = null)
        {
            var cond = BuildCondition(className, name, controlType, automationId);

            var el = parent?.FindAll(TreeScope.Descendants, cond);
            // The FindAll collection is turned into a typed sequence; a null parent gives an empty
            // sequence.
            return el?.OfType<AutomationElement>() ?? Enumerable.Empty<AutomationElement>();
        }

        public static IEnumerable<AutomationElement> FindAllChildren(
            this AutomationElement parent,
            string className = null,
            string name = null,
            ControlType controlType = null,
            string automationId = null)
        {
            var cond = BuildCondition(className, name, controlType, automationId);

            var el = parent?.FindAll(TreeScope.Children, cond);
            return el?.OfType<AutomationElement>() ?? Enumerable.Empty<AutomationElement>();
        }

        /// <summary>
        /// With one filter the single PropertyCondition is returned, because AndCondition needs at
        /// least two. With no filters every element matches.
        /// </summary>
        private static Condition BuildCondition(string className = null, string name = null, ControlType controlType = null, string automationId = null)
        {
            // Filters are added in a fixed order (class name, name, control type, automation id),
            // and a null argument means that property is not filtered. For example, className "X"
            // with ControlType.Button yields an AndCondition of two PropertyConditions.
            var conditions = new List<Condition>();
            if (className != null)
            {
                conditions.Add(new PropertyCondition(AutomationElement.ClassNameProperty, className));
            }

            if (name != null)
            {
                conditions.Add(new PropertyCondition(AutomationElement.NameProperty, name));
            }

            if (controlType != null)
            {
                conditions.Add(new PropertyCondition(AutomationElement.ControlTypeProperty, controlType));
            }

            if (automationId != null)
            {
                conditions.Add(new PropertyCondition(AutomationElement.AutomationIdProperty, automationId));
            }

            if (conditions.Count == 0)
            {
                return Condition.TrueCondition;
            }

            if (conditions.Count == 1)
            {
                return conditions.First();
            }

            return new AndCondition(conditions.ToArray());
        }

        public static bool HasClassName(this AutomationElement element, string className)
        {
            if (element != null)
            {
                // Substring test using string.Contains, which is ordinal and case-sensitive: a
                // class name "PaneHost" matches "Pane" but not "pane".
                return element.Current.ClassName.Contains(className);
            }

            return false;
        }

        public static bool HasName(this AutomationElement element, string name)
        {
            if (element != null)
            {
                // Same substring rule as HasClassName, applied to the Name property; a null
                // element gives false.
                return element.Current.Name.Contains(name);
            }

            return false;
        }
    }
}
