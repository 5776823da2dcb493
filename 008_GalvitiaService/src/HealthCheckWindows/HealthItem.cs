/*
 * Pairs a metric name with a delegate; Value runs the delegate anew on every read and caches
 * nothing.
 */
using System;

namespace HealthCheckWindows
{
    public class HealthItem
    {
        public Func<object> Action;
        public string Name { get; private set; }
        public object Value => Action.Invoke();

        public HealthItem(string name, Func<object> action)
        {
            Name = name;
            Action = action;
        }
    }
}
