/*
 * A radio button that reacts to tap gestures instead of the normal mouse-down path and always
 * reports that it can be dragged. It also exposes TextPadding and CornerRadius as plain dependency
 * properties without change callbacks.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CoreLibraries.Controls
{
    public class RadioButtonEx : RadioButton, IDraggableControl
    {
        public static readonly DependencyProperty TextPaddingProperty =
            DependencyProperty.Register(
                name: "TextPadding",
                propertyType: typeof(Thickness),
                ownerType: typeof(RadioButtonEx));

        public Thickness TextPadding
        {
            get => (Thickness)GetValue(TextPaddingProperty);
            set => SetValue(TextPaddingProperty, value);
        }

        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.Register(
                name: "CornerRadius",
                propertyType: typeof(CornerRadius),
                ownerType: typeof(RadioButtonEx));

        public CornerRadius CornerRadius
        {
            get => (CornerRadius)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }

        public RadioButtonEx() : base()
        {
            Gesture.SetIsTapEnabled(this, true);
            Gesture.AddTapHandler(this, Tap);

            // Marking left mouse-down as handled stops the base button from processing the press.
            // Selection then comes through the Tap handler.
            PreviewMouseLeftButtonDown += Control_PreviewMouseLeftButtonDown;
        }

        protected void Control_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Focuses first when allowed, then raises the standard click through OnClick. For a
        /// RadioButton this checks it.
        /// </summary>
        private void Tap(object sender, TapRoutedEventArgs e)
        {
            if (Focusable)
            {
                Focus();
            }

            RaiseClick();
        }

        public void RaiseClick()
        {
            OnClick();
        }

        /// <summary>
        /// Always true, whatever the button's state.
        /// </summary>
        public bool CanDrag()
        {
            return true;
        }
    }
}
