// Stand-in for UIAComWrapper's identifiers: AutomationProperty, AutomationPattern, AutomationEvent and ControlType.
using System;
using System.Collections.Generic;
using Interop.UIAutomationClient;

namespace UIAComWrapper
{
    public sealed class AutomationProperty
    {
        internal AutomationProperty(int id)
        {
            Id = id;
        }

        public int Id { get; }
    }

    public sealed class AutomationPattern
    {
        private readonly Func<object, object> _wrap;

        internal AutomationPattern(int id, Func<object, object> wrap)
        {
            Id = id;
            _wrap = wrap;
        }

        public int Id { get; }

        internal object Wrap(object native) => _wrap(native);
    }

    public sealed class AutomationEvent
    {
        internal AutomationEvent(int id)
        {
            Id = id;
        }

        public int Id { get; }
    }

    public sealed class ControlType
    {
        private static readonly Dictionary<int, ControlType> ById = new Dictionary<int, ControlType>();

        public static readonly ControlType Button = Of(UIA_ControlTypeIds.UIA_ButtonControlTypeId);
        public static readonly ControlType CheckBox = Of(UIA_ControlTypeIds.UIA_CheckBoxControlTypeId);
        public static readonly ControlType Custom = Of(UIA_ControlTypeIds.UIA_CustomControlTypeId);
        public static readonly ControlType Document = Of(UIA_ControlTypeIds.UIA_DocumentControlTypeId);
        public static readonly ControlType Edit = Of(UIA_ControlTypeIds.UIA_EditControlTypeId);
        public static readonly ControlType List = Of(UIA_ControlTypeIds.UIA_ListControlTypeId);
        public static readonly ControlType MenuItem = Of(UIA_ControlTypeIds.UIA_MenuItemControlTypeId);
        public static readonly ControlType Pane = Of(UIA_ControlTypeIds.UIA_PaneControlTypeId);
        public static readonly ControlType RadioButton = Of(UIA_ControlTypeIds.UIA_RadioButtonControlTypeId);
        public static readonly ControlType TabItem = Of(UIA_ControlTypeIds.UIA_TabItemControlTypeId);
        public static readonly ControlType TitleBar = Of(UIA_ControlTypeIds.UIA_TitleBarControlTypeId);
        public static readonly ControlType ToolBar = Of(UIA_ControlTypeIds.UIA_ToolBarControlTypeId);
        public static readonly ControlType Window = Of(UIA_ControlTypeIds.UIA_WindowControlTypeId);

        private ControlType(int id)
        {
            Id = id;
        }

        public int Id { get; }

        /// <summary>
        /// The one instance per id, so callers can compare control types with == as with the real library.
        /// </summary>
        public static ControlType LookupById(int id)
        {
            lock (ById)
            {
                // An unknown id makes and stores a new ControlType here, while the library returns
                // null for ids it does not know.
                return ById.TryGetValue(id, out var type) ? type : Of(id);
            }
        }

        private static ControlType Of(int id)
        {
            lock (ById)
            {
                var type = new ControlType(id);
                ById[id] = type;
                return type;
            }
        }
    }
}
