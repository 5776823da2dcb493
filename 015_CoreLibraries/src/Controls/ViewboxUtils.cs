/*
 * Caps a Viewbox's maximum size at its child's size, including margins, multiplied by the attached
 * MaxZoomFactor. The cap is first computed when the factor changes on a loaded Viewbox, or on
 * Loaded otherwise, and is then recomputed on every SizeChanged of the child.
 */
namespace CoreLibraries.Controls
{
    #region Using Directives
    using System.Windows;
    using System.Windows.Controls;
    #endregion Using Directives

    public class ViewboxUtils
    {
        #region DependencyProperties

        public static readonly DependencyProperty MaxZoomFactorProperty =
        DependencyProperty.RegisterAttached("MaxZoomFactor", typeof(double), typeof(ViewboxUtils), new PropertyMetadata(10000.0, OnMaxZoomFactorChanged));

        public static double GetMaxZoomFactor(Viewbox viewbox)
        {
            return (double)viewbox.GetValue(MaxZoomFactorProperty);
        }

        public static void SetMaxZoomFactor(Viewbox viewbox, double value)
        {
            viewbox.SetValue(MaxZoomFactorProperty, value);
        }


        private static void OnMaxZoomFactorChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (!(obj is Viewbox viewbox)) return;

            if (viewbox.IsLoaded)
            {
                // An already loaded Viewbox would never raise Loaded again, so the calculation
                // runs immediately.
                OnLoaded(viewbox, null);
            }
            else
            {
                viewbox.Loaded += OnLoaded;
            }
        }

        private static void OnLoaded(object sender, RoutedEventArgs e)
        {
            Viewbox viewbox = sender as Viewbox;

            if (!(viewbox?.Child is FrameworkElement content)) return;
            content.SizeChanged += (o, args) =>
            {
                CalculateMaxSize(viewbox);
            };
            CalculateMaxSize(viewbox);
        }

        private static void CalculateMaxSize(Viewbox viewbox)
        {
            if (!(viewbox.Child is FrameworkElement content)) return;

            // For content 200 wide with 10 left and 10 right margin and a factor of 2, MaxWidth
            // becomes (200+10+10)*2 = 440. The height is computed the same way.
            viewbox.MaxWidth = (content.ActualWidth + content.Margin.Left + content.Margin.Right) * GetMaxZoomFactor(viewbox);
            viewbox.MaxHeight = (content.ActualHeight + content.Margin.Top + content.Margin.Bottom) * GetMaxZoomFactor(viewbox);
        }
        #endregion DependencyProperties
    }
}
