/*
 * A ComboBox that opens, closes, clears and selects through its own tap and mouse handling instead
 * of the default ComboBox mouse behaviour. A tap toggles the drop-down, or clears the selection
 * when it lands inside a button named "ClearButton". A left mouse press outside the popup is
 * swallowed, except that a press on the element named "ArrowCnt" toggles the drop-down. A press on
 * an item inside the popup selects that item directly. Dragging is refused while the drop-down is
 * open.
 */
namespace CoreLibraries.Controls
{
    #region Using Directives
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using CoreLibraries.Extensions;
    #endregion Using Directives

    [Obsolete("Use DropDownListEx")]
    public class ComboBoxEx : ComboBox, IDraggableControl
    {
        #region Console (dependency properties, etc.)

        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(ComboBoxEx));
        public static readonly DependencyProperty NullValueProperty = DependencyProperty.Register("NullValue", typeof(string), typeof(ComboBoxEx), new PropertyMetadata(null));
        public static readonly DependencyProperty ShowClearButtonProperty = DependencyProperty.Register("ShowClearButton", typeof(bool), typeof(ComboBoxEx), new PropertyMetadata(false));

        public new CornerRadius CornerRadius
        {
            get { return (CornerRadius)this.GetValue(CornerRadiusProperty); }
            set { this.SetValue(CornerRadiusProperty, value); }
        }

        public string NullValue
        {
            get { return (string)GetValue(NullValueProperty); }
            set { SetValue(NullValueProperty, value); }
        }

        public bool ShowClearButton
        {
            get { return (bool)GetValue(ShowClearButtonProperty); }
            set { SetValue(ShowClearButtonProperty, value); }
        }

        public ComboBoxEx()
        {
            // Tap handling is turned on for this control, and Tap is registered as its handler.
            Gesture.SetIsTapEnabled(this, true);
            Gesture.AddTapHandler(this, new TapRoutedEventHandler(Tap));
            this.PreviewMouseLeftButtonDown += Control_PreviewMouseLeftButtonDown;
        }

        private void Tap(object sender, RoutedEventArgs e)
        {
            if (this.Focusable) Focus();
            // Looks up from the tapped element for an enclosing Button named "ClearButton". If one
            // is found, SelectedIndex -1 removes the selection and the drop-down closes instead of
            // toggling.
            if ((e.OriginalSource as FrameworkElement)?.FindRecursiveParent<Button>(b => b.Name == "ClearButton") != null)
            {
                SelectedIndex = -1;
                IsDropDownOpen = false;
            }
            else
            {
                IsDropDownOpen = !IsDropDownOpen;
            }
        }

        protected void Control_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!e.IsInside<Popup>())
            {
                // A press on the element named "ArrowCnt" toggles the drop-down here and then
                // calls Gesture.ClearTap for this control.
                if ((e.OriginalSource as FrameworkElement)?.Name == "ArrowCnt")
                {
                    IsDropDownOpen = !IsDropDownOpen;
                    Gesture.ClearTap(this);
                }

                // Marking every press outside the popup as handled stops the base ComboBox from
                // reacting to it, so opening and closing stay with Tap and the arrow branch above.
                e.Handled = true;
            }
            else
            {
                // Inside the popup the press selects the enclosing ComboBoxItem at once and is
                // marked handled. Presses that are not on an item pass through unchanged.
                if ((e.OriginalSource as DependencyObject)?.FindRecursiveParent<ComboBoxItem>() is ComboBoxItem item)
                {
                    item.IsSelected = true;
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Returns false while the drop-down is open, so drag gestures do not start from an open
        /// list.
        /// </summary>
        public bool CanDrag()
        {
            return !IsDropDownOpen;
        }
        #endregion Console (dependency properties, etc.)
    }
}
