// Stand-in for the Artefact animation library: starts and stops eases of DependencyProperties and named values.
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Artefact.Animation
{
    public static class ArtefactAnimator
    {
        private static readonly List<EaseObject> running = new List<EaseObject>();

        /// <summary>
        /// Eases a DependencyProperty or a registered named value of the target to the value over time
        /// seconds after delay seconds. An ease of the same property of the same target is stopped first.
        /// </summary>
        public static EaseObject AddEase(object target, object property, object value, double time, PercentHandler transition = null, double delay = 0)
        {
            return AddEase(target, new Dictionary<object, object> { { property, value } }, time, transition, delay);
        }

        internal static EaseObject AddEase(object target, IDictionary<object, object> values, double time, PercentHandler transition, double delay)
        {
            StopEase(target, values.Keys.ToArray());
            var ease = new EaseObject(target, values.Select(v => new EaseProperty(v.Key, v.Value, GetGetterSetter(v.Key))), time, transition, delay);
            running.Add(ease);
            ease.Start();
            return ease;
        }

        /// <summary>Stops the eases of the given properties of the target, or all of its eases when none is given.</summary>
        public static void StopEase(object target, params object[] properties)
        {
            var eases = running.Where(e => properties == null || properties.Length == 0 ? e.Eases(target, null) : properties.Any(p => e.Eases(target, p))).ToList();
            foreach (var ease in eases)
            {
                ease.Stop();
            }
        }

        internal static void Remove(EaseObject ease)
        {
            running.Remove(ease);
        }

        private static GetterSetter GetGetterSetter(object property)
        {
            if (property is DependencyProperty dependencyProperty)
            {
                return AnimationTypes.ForDependencyProperty(dependencyProperty);
            }
            return AnimationTypes.GetterSetterHash[(string)property];
        }
    }
}
