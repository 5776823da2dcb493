/*
 * Treats two Process objects as equal when their process Ids match, so separate Process instances
 * for the same running process collapse in sets and in Distinct.
 */
using System.Diagnostics;

namespace Galvitia.Service.Comparer
{
    public class ProcessComparer : System.Collections.Generic.IEqualityComparer<Process>
    {
        public bool Equals(Process x, Process y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x is null || y is null) return false;

            return x.Id == y.Id;
        }

        public int GetHashCode(Process proc)
        {
            if (proc is null)
            {
                return 0;
            }

            return proc.Id.GetHashCode();
        }
    }
}
