/*
 * Extends ScrollBar with an IsDragging property that raises an instance event whenever it changes.
 * It also adds size, margin and colour properties, registered as attached so styles and templates
 * can set them on other elements, each with instance wrappers and static setters.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace CoreLibraries.Controls
{
    public class ScrollBarEx : ScrollBar
    {
        public static readonly DependencyProperty IsDraggingProperty =
            DependencyProperty.Register(nameof(IsDragging), typeof(bool), typeof(ScrollBarEx), new PropertyMetadata(false, OnIsDraggingChanged));

        public event DependencyPropertyChangedEventHandler IsDraggingChanged;

        public bool IsDragging
        {
            get => (bool)GetValue(IsDraggingProperty);
            set => SetValue(IsDraggingProperty, value);
        }
        /// <summary>
        /// WPF calls this only when the effective value changes. It forwards to the instance so
        /// subscribers receive the old and new values.
        /// </summary>
        static void OnIsDraggingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ScrollBarEx)d).OnIsDraggingChanged(e);
        }
        void OnIsDraggingChanged(DependencyPropertyChangedEventArgs e)
        {
            IsDraggingChanged?.Invoke(this, e);
        }
        /// <summary>
        /// The default of 15.0 has to be a double literal, because registration rejects a default
        /// that does not match the property type.
        /// </summary>
        public static readonly DependencyProperty ScrollBarSizeProperty =
            DependencyProperty.RegisterAttached("ScrollBarSize", typeof(double), typeof(ScrollBarEx), new PropertyMetadata(15.0));

        public double ScrollBarSize
        {
            get => (double)GetValue(ScrollBarSizeProperty);
            set => SetValue(ScrollBarSizeProperty, value);
        }
        public static void SetScrollBarSize(DependencyObject element, double value)
        {
            element.SetValue(ScrollBarSizeProperty, value);
        }
        public double GetScrollBarSize(DependencyObject element)
        {
            return (double)element.GetValue(ScrollBarSizeProperty);
        }

        /// <summary>
        /// With no metadata, the default is a Thickness of all zeros.
        /// </summary>
        public static readonly DependencyProperty ScrollMarginProperty =
            DependencyProperty.RegisterAttached("ScrollMargin", typeof(Thickness), typeof(ScrollBarEx));

        public Thickness ScrollMargin
        {
            get => (Thickness)GetValue(ScrollMarginProperty);
            set => SetValue(ScrollMarginProperty, value);
        }
        public static void SetScrollMargin(DependencyObject element, Thickness value)
        {
            element.SetValue(ScrollMarginProperty, value);
        }
        public Thickness GetScrollMargin(DependencyObject element)
        {
            return (Thickness)element.GetValue(ScrollMarginProperty);
        }

        /// <summary>
        /// Brushes.Black is a frozen shared brush, so one default instance serves every element.
        /// </summary>
        public static readonly DependencyProperty ScrollBarColorProperty =
           DependencyProperty.RegisterAttached("ScrollBarColor", typeof(Brush), typeof(ScrollBarEx), new PropertyMetadata(Brushes.Black));

        public Brush ScrollBarColor
        {
            get => (Brush)GetValue(ScrollBarColorProperty);
            set => SetValue(ScrollBarColorProperty, value);
        }
        public static void SetScrollBarColor(DependencyObject element, Brush value)
        {
            element.SetValue(ScrollBarColorProperty, value);
        }
        public static Brush GetScrollBarColor(DependencyObject element)
        {
            return (Brush)element.GetValue(ScrollBarColorProperty);
        }


    }
}
