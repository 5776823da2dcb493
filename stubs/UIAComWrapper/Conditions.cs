// Stand-in for UIAComWrapper's Condition, PropertyCondition and AndCondition, built by UI Automation.
using System.Linq;
using Interop.UIAutomationClient;

namespace UIAComWrapper
{
    public abstract class Condition
    {
        /// <summary>
        /// A new instance on every read here, while the library shares one.
        /// </summary>
        public static Condition TrueCondition => new AlwaysTrueCondition();

        internal IUIAutomationCondition Native { get; set; }

        private sealed class AlwaysTrueCondition : Condition
        {
            internal AlwaysTrueCondition()
            {
                Native = Automation.Uia.CreateTrueCondition();
            }
        }
    }

    public class PropertyCondition : Condition
    {
        public PropertyCondition(AutomationProperty property, object value)
        {
            Native = Automation.Uia.CreatePropertyCondition(property.Id, value is ControlType type ? type.Id : value);
        }
    }

    public class AndCondition : Condition
    {
        public AndCondition(params Condition[] conditions)
        {
            Native = Automation.Uia.CreateAndConditionFromArray(conditions.Select(c => c.Native).ToArray());
        }
    }
}
