/*
 * Pairs stylus points with a pen and converts implicitly to and from WPF Stroke and
 * StrokeCollection, singly or in lists. Each conversion clones DrawingAttributes, while
 * StylusPoints is passed on as is and not cloned here.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Input;

namespace CoreLibraries.Controls
{
    public class SimpleStroke
    {
        public DrawingAttributes DrawingAttributes { get; set; }
        public StylusPointCollection StylusPoints { get; set; }

        public static implicit operator Stroke(SimpleStroke data)
        {
            // A null argument or null DrawingAttributes throws NullReferenceException.
            return new Stroke(data.StylusPoints, data.DrawingAttributes.Clone());
        }
    
        public static implicit operator SimpleStroke(Stroke data)
        {
            return new SimpleStroke
            {
                StylusPoints = data.StylusPoints,
                DrawingAttributes = data.DrawingAttributes.Clone(),
            };
        }
    }

    public class SimpleStrokeCollection : List<SimpleStroke>
    {
        public static implicit operator StrokeCollection(SimpleStrokeCollection data)
        {
            StrokeCollection result = new StrokeCollection();
            // A null list gives an empty StrokeCollection. Each element goes through the
            // SimpleStroke-to-Stroke conversion.
            data?.ForEach(d => result.Add(d));
            return result;
        }

        public static implicit operator SimpleStrokeCollection(StrokeCollection data)
        {
            SimpleStrokeCollection result = new();
            if (data != null)
            {
                foreach (var item in data)
                {
                    // Each Stroke becomes a SimpleStroke through the implicit conversion above.
                    result.Add(item);
                }
            }
            return result;
        }

        /// <summary>
        /// Wraps a single stroke in a one-element list, so one stroke can be passed where a
        /// collection is expected.
        /// </summary>
        public static implicit operator SimpleStrokeCollection(SimpleStroke data)
        {
            return new SimpleStrokeCollection() { data };
        }

        public static implicit operator SimpleStrokeCollection(Stroke data)
        {
            return new SimpleStrokeCollection() { data };
        }
    }
}
