/*
 * Adds attached VerticalOffset and HorizontalOffset properties that move a ScrollViewer when they
 * change, so its scroll position can be driven from bindings, styles or animations. ScrollViewer's
 * own offset properties are read-only. Data flows one way only: nothing here writes the viewer's
 * actual position back into these values.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace CoreLibraries.Controls;

public class ScrollViewerUtils
{
    #region Vertical
    public static readonly DependencyProperty VerticalOffsetProperty =
        DependencyProperty.RegisterAttached("VerticalOffset", typeof(double), typeof(ScrollViewerUtils), new PropertyMetadata(0d, VerticalOffsetChanged));

    public static void SetVerticalOffset(DependencyObject element, double value)
    {
        element.SetValue(VerticalOffsetProperty, value);
    }
    public static double GetVerticalOffset(DependencyObject element)
    {
        return (double)element.GetValue(VerticalOffsetProperty);
    }
    /// <summary>
    /// The callback runs only when the attached value changes. If the user scrolls away and the
    /// same value is set again, for example 0 while the attached value is still its default 0, no
    /// scroll happens. On elements other than ScrollViewer the value is stored and ignored.
    /// </summary>
    private static void VerticalOffsetChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
    {
        (obj as ScrollViewer)?.ScrollToVerticalOffset((double)e.NewValue);
    }
    #endregion

    #region Horizontal
    public static readonly DependencyProperty HorizontalOffsetProperty =
        DependencyProperty.RegisterAttached("HorizontalOffset", typeof(double), typeof(ScrollViewerUtils), new PropertyMetadata(0d, HorizontalOffsetChanged));

    public static void SetHorizontalOffset(DependencyObject element, double value)
    {
        element.SetValue(HorizontalOffsetProperty, value);
    }
    public static double GetHorizontalOffset(DependencyObject element)
    {
        return (double)element.GetValue(HorizontalOffsetProperty);
    }
    /// <summary>
    /// Behaves like the vertical callback, including the no-scroll case when the value is
    /// unchanged.
    /// </summary>
    private static void HorizontalOffsetChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
    {
        (obj as ScrollViewer)?.ScrollToHorizontalOffset((double)e.NewValue);
    }
    #endregion
}
