/*
 * Compares task switcher entries by their window's handle together with its order.
 */
using System.Collections.Generic;
using Galvitia.Service.Data;

namespace Galvitia.Service.Comparer
{
    public class TaskSwitcherDataComparer : IEqualityComparer<TaskSwitcherItemData>
    {
        public int GetHashCode(TaskSwitcherItemData co)
        {
            if (co is null)
            {
                return 0;
            }

            // Only the handle feeds the hash, so entries for one window with different Order
            // values share a hash and Equals tells them apart.
            return co.Window.Handle.GetHashCode();
        }

        public bool Equals(TaskSwitcherItemData x1, TaskSwitcherItemData x2)
        {
            // TaskSwitcherItemData defines no == operator, so this is a reference check; it is
            // also true when both are null.
            if (x1 == x2)
            {
                return true;
            }

            if (x1 is null || x2 is null)
            {
                return false;
            }

            return x1.Window.Handle == x2.Window.Handle && x1.Window.Order == x2.Window.Order;
        }
    }
}
