// Stand-in for the Artefact animation library: the extension methods that start eases on elements.
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Artefact.Animation
{
    public static class AnimationExtensions
    {
        public static EaseObject AddEase(this DependencyObject target, object property, object value, double time, PercentHandler transition = null, double delay = 0)
        {
            return ArtefactAnimator.AddEase(target, property, value, time, transition, delay);
        }

        public static void StopEase(this DependencyObject target, params object[] properties)
        {
            ArtefactAnimator.StopEase(target, properties);
        }

        public static EaseObject AlphaTo(this UIElement element, double value, double time = 0, PercentHandler transition = null, double delay = 0)
        {
            return ArtefactAnimator.AddEase(element, "alpha", value, time, transition, delay);
        }

        /// <summary>Eases the opacity; the element is hidden at 0.</summary>
        public static EaseObject AutoAlphaTo(this UIElement element, double value, double time = 0, PercentHandler transition = null, double delay = 0)
        {
            return ArtefactAnimator.AddEase(element, "autoalpha", value, time, transition, delay);
        }

        /// <summary>Eases the opacity; the element is collapsed at 0.</summary>
        public static EaseObject AutoAlphaCollapsedTo(this UIElement element, double value, double time = 0, PercentHandler transition = null, double delay = 0)
        {
            return ArtefactAnimator.AddEase(element, "autoalphacollapsed", value, time, transition, delay);
        }

        /// <summary>Gives the element the render transform group (scale, skew, rotate, translate) the other eases work on.</summary>
        public static void NormalizeTransformGroup(this UIElement element)
        {
            if (element.RenderTransform is TransformGroup group && !group.IsFrozen && group.Children.OfType<ScaleTransform>().Any() && group.Children.OfType<TranslateTransform>().Any())
            {
                return;
            }
            element.RenderTransform = new TransformGroup
            {
                Children = { new ScaleTransform(), new SkewTransform(), new RotateTransform(), new TranslateTransform() }
            };
        }

        public static EaseObject OffsetTo(this UIElement element, double x, double y, double time = 0, PercentHandler transition = null, double delay = 0)
        {
            element.NormalizeTransformGroup();
            return ArtefactAnimator.AddEase(element, new Dictionary<object, object> { { "offsetx", x }, { "offsety", y } }, time, transition, delay);
        }

        public static EaseObject ScaleTo(this UIElement element, double scaleX, double scaleY, double time = 0, PercentHandler transition = null, double delay = 0)
        {
            element.NormalizeTransformGroup();
            return ArtefactAnimator.AddEase(element, new Dictionary<object, object> { { "scalex", scaleX }, { "scaley", scaleY } }, time, transition, delay);
        }
    }
}
