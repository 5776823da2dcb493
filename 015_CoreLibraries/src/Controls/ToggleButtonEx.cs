/*
 * Handles mouse left-button presses in the preview phase so the ToggleButton's mouse handling
 * never runs, and toggles through the tap gesture instead. Touch pressed state comes from
 * ButtonBaseUtils.RegisterIsPressedOnTouch.
 */
using CoreLibraries.Common;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace CoreLibraries.Controls
{
    public class ToggleButtonEx : ToggleButton, IDraggableControl
    {
        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(ToggleButtonEx));
        public CornerRadius CornerRadius
        {
            get { return (CornerRadius)GetValue(CornerRadiusProperty); }
            set { SetValue(CornerRadiusProperty, value); }
        }

        public ToggleButtonEx()
        {
            Gesture.SetIsTapEnabled(this, true);
            Gesture.AddTapHandler(this, Tap);
            PreviewMouseLeftButtonDown += Control_PreviewMouseLeftButtonDown;
            ButtonBaseUtils.RegisterIsPressedOnTouch(this);
        }

        protected void Control_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void Tap(object sender, RoutedEventArgs e)
        {
            if (Focusable) Focus();
            RaiseClick();
        }

        /// <summary>
        /// Public so other code can toggle the button and raise Click through the same OnClick path
        /// a tap uses.
        /// </summary>
        public void RaiseClick()
        {
            OnClick();
        }

        public bool CanDrag()
        {
            return true;
        }
    }
}
