// Stand-in for the Artefact animation library: one property eased by an EaseObject.
namespace Artefact.Animation
{
    public class EaseProperty
    {
        internal EaseProperty(object property, object valueEnd, GetterSetter getterSetter)
        {
            Property = property;
            ValueEnd = valueEnd;
            GetterSetter = getterSetter;
        }

        /// <summary>A DependencyProperty or the name of a registered GetterSetter.</summary>
        public object Property { get; }

        public object ValueStart { get; internal set; }

        public object ValueEnd { get; internal set; }

        internal GetterSetter GetterSetter { get; }
    }
}
