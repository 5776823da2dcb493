// Stand-in for the Artefact animation library: reads and writes a named animatable value.
using System;

namespace Artefact.Animation
{
    public class GetterSetter
    {
        /// <summary>Returns the current value of the target.</summary>
        public Func<object, EaseProperty, object> Getter { get; set; }

        /// <summary>Writes the value at the given eased progress to the target.</summary>
        public Action<object, EaseProperty, double> Setter { get; set; }
    }
}
