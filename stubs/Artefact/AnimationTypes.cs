// Stand-in for the Artefact animation library: the registry of named animatable values.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Artefact.Animation
{
    public static class AnimationTypes
    {
        public static readonly Dictionary<string, GetterSetter> GetterSetterHash = new Dictionary<string, GetterSetter>(StringComparer.OrdinalIgnoreCase)
        {
            { "alpha", Opacity(null) },
            { "autoalpha", Opacity(Visibility.Hidden) },
            { "autoalphacollapsed", Opacity(Visibility.Collapsed) },
            { "offsetx", Transform<TranslateTransform>(TranslateTransform.XProperty) },
            { "offsety", Transform<TranslateTransform>(TranslateTransform.YProperty) },
            { "scalex", Transform<ScaleTransform>(ScaleTransform.ScaleXProperty) },
            { "scaley", Transform<ScaleTransform>(ScaleTransform.ScaleYProperty) },
        };

        public static void RegisterGetterSetter(string name, GetterSetter getterSetter)
        {
            GetterSetterHash[name] = getterSetter;
        }

        internal static GetterSetter ForDependencyProperty(DependencyProperty property)
        {
            return new GetterSetter
            {
                Getter = (o, d) => ((DependencyObject)o).GetValue(property),
                Setter = (o, d, p) => ((DependencyObject)o).SetValue(property, EaseHelper.EaseValue(d.ValueStart, d.ValueEnd, p)),
            };
        }

        /// <summary>Eases UIElement.Opacity; with a hidden visibility the element is shown while above 0 and hidden at 0.</summary>
        private static GetterSetter Opacity(Visibility? hidden)
        {
            return new GetterSetter
            {
                Getter = (o, d) => ((UIElement)o).Opacity,
                Setter = (o, d, p) =>
                {
                    var element = (UIElement)o;
                    element.Opacity = EaseHelper.EaseValue((double)d.ValueStart, (double)d.ValueEnd, p);
                    if (hidden.HasValue)
                    {
                        element.Visibility = element.Opacity > 0 ? Visibility.Visible : hidden.Value;
                    }
                },
            };
        }

        /// <summary>Eases a property of the transform of that type in the element's normalized render transform group.</summary>
        private static GetterSetter Transform<T>(DependencyProperty property) where T : Transform
        {
            Func<object, T> transform = o => ((TransformGroup)((UIElement)o).RenderTransform).Children.OfType<T>().First();
            return new GetterSetter
            {
                Getter = (o, d) => transform(o).GetValue(property),
                Setter = (o, d, p) => transform(o).SetValue(property, EaseHelper.EaseValue((double)d.ValueStart, (double)d.ValueEnd, p)),
            };
        }
    }
}
