/*
 * A Selector whose drop-down is a PopupControl added as a child of the nearest clip-parent Panel.
 * IsDropDownOpen drives the control: its change callback, Loaded, taps and presses on the ArrowCnt
 * element all end in SetIsDropDownOpen. SetIsDropDownOpen creates, wires and positions the popup
 * when opening and unloads it when closing. The popup is found again by a name built from the
 * control's unique ID. When the popup unloads, IsDropDownOpen is set back to false, which keeps
 * the property in step with what is on screen. CanDrag refuses dragging while the list is open.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using CoreLibraries.Common;
using CoreLibraries.Extensions;
using System.Windows.Media;
using System.Collections.Generic;

namespace CoreLibraries.Controls
{
    public class DropDownListEx : Selector, IDraggableControl
    {
        public static readonly DependencyProperty IsDropDownOpenProperty =
              DependencyProperty.Register(nameof(IsDropDownOpen), typeof(bool), typeof(DropDownListEx), new UIPropertyMetadata(false, OnIsDropDownOpenChanged));
        public bool IsDropDownOpen
        {
            get { return (bool)GetValue(IsDropDownOpenProperty); }
            set { SetValue(IsDropDownOpenProperty, value); }
        }
        /// <summary>
        /// Forwards changes to the virtual instance method so that subclasses can react to them.
        /// </summary>
        private static void OnIsDropDownOpenChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var dropDownList = o as DropDownListEx;
            dropDownList?.OnIsDropDownOpenChanged((bool)e.OldValue, (bool)e.NewValue);
        }
        protected virtual void OnIsDropDownOpenChanged(bool oldValue, bool newValue)
        {
            SetIsDropDownOpen();
        }

        public static readonly DependencyProperty DisplayItemTemplateProperty = DependencyProperty.Register(nameof(DisplayItemTemplate), typeof(DataTemplate), typeof(DropDownListEx), new UIPropertyMetadata(null));
        public DataTemplate DisplayItemTemplate
        {
            get { return (DataTemplate)GetValue(DisplayItemTemplateProperty); }
            set { SetValue(DisplayItemTemplateProperty, value); }
        }

        /// <summary>
        /// The default is one third of the primary screen height, read once when the property is
        /// registered.
        /// </summary>
        public static readonly DependencyProperty MaxDropDownHeightProperty = DependencyProperty.Register(nameof(MaxDropDownHeight), typeof(double), typeof(DropDownListEx), new UIPropertyMetadata(SystemParameters.PrimaryScreenHeight / 3.0));
        public double MaxDropDownHeight
        {
            get { return (double)GetValue(MaxDropDownHeightProperty); }
            set { SetValue(MaxDropDownHeightProperty, value); }
        }

        /// <summary>
        /// Reuses TextBoxBase's IsReadOnly property and its metadata through AddOwner instead of
        /// registering a new one.
        /// </summary>
        public static readonly DependencyProperty IsReadOnlyProperty = TextBoxBase.IsReadOnlyProperty.AddOwner(typeof(DropDownListEx));
        public bool IsReadOnly
        {
            get { return (bool)GetValue(IsReadOnlyProperty); }
            set { SetValue(IsReadOnlyProperty, value); }
        }

        /// <summary>
        /// The registered name matches the CLR property name "ShowDelay". Bindings by name in
        /// XAML resolve to it.
        /// </summary>
        public static readonly DependencyProperty ShowDelayProperty =
            DependencyProperty.Register(nameof(ShowDelay), typeof(TimeSpan), typeof(DropDownListEx),
                new PropertyMetadata(TimeSpan.Zero));
        /// <summary>
        /// Passed to ShowAtPoint each time the popup is shown or repositioned.
        /// </summary>
        public TimeSpan ShowDelay
        {
            get { return (TimeSpan)GetValue(ShowDelayProperty); }
            set { SetValue(ShowDelayProperty, value); }
        }

        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(DropDownListEx));
        public CornerRadius CornerRadius
        {
            get { return (CornerRadius)GetValue(CornerRadiusProperty); }
            set { SetValue(CornerRadiusProperty, value); }
        }

        public static readonly DependencyProperty NullValueProperty = DependencyProperty.Register("NullValue", typeof(string), typeof(DropDownListEx), new PropertyMetadata(null));
        public string NullValue
        {
            get { return (string)GetValue(NullValueProperty); }
            set { SetValue(NullValueProperty, value); }
        }

        public static readonly DependencyProperty ShowClearButtonProperty = DependencyProperty.Register("ShowClearButton", typeof(bool), typeof(DropDownListEx), new PropertyMetadata(false));
        public bool ShowClearButton
        {
            get { return (bool)GetValue(ShowClearButtonProperty); }
            set { SetValue(ShowClearButtonProperty, value); }
        }

        /// <summary>
        /// Points the default style key at this type, so the control picks up its own theme style
        /// instead of the Selector style.
        /// </summary>
        static DropDownListEx()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DropDownListEx), new FrameworkPropertyMetadata(typeof(DropDownListEx)));
        }

        /// <summary>
        /// Taps toggle the list. Every left mouse press is also routed through the preview handler
        /// below, which marks it handled.
        /// </summary>
        public DropDownListEx()
        {
            Gesture.SetIsTapEnabled(this, true);
            Gesture.AddTapHandler(this, Tap);

            this.PreviewMouseLeftButtonDown += Control_PreviewMouseLeftButtonDown;
            this.Loaded += Control_Loaded;
        }
        /// <summary>
        /// Focuses the control if it can take focus. A tap inside a Button named ClearButton clears
        /// the selection and closes the list. Any other tap flips IsDropDownOpen.
        /// </summary>
        void Tap(object sender, RoutedEventArgs e)
        {
            if (Focusable == true)
                Focus();

            var btn = ((e.OriginalSource as FrameworkElement)?.FindRecursiveParent<Button>(b => b.Name == "ClearButton"));
            if (btn != null)
            {
                SelectedItem = null;
                IsDropDownOpen = false;
                return;
            }
            IsDropDownOpen = !IsDropDownOpen;
            return;
        }

        /// <summary>
        /// Returns early if the control is not loaded or not in a window, so Control_Loaded calls
        /// it again after loading. When opening with a popup already present, it does nothing. When
        /// closing, it unloads the existing popup, and popupUnloaded then runs close.
        /// </summary>
        private void SetIsDropDownOpen()
        {
            if (IsLoaded)
            {
                if (Window.GetWindow(this) == null)
                    return;
                PopupPosition openPosition = PopupPosition.RightBottom;
                var container = this.GetClipParent<Panel>();
                // The name is tied to this control instance, so each control finds only its own
                // popup inside the shared container.
                var popupName = "Popup_" + ControlUtils.GetUniqueID(this).ToString("N");
                var popup = container.FindRecursiveChildByName<PopupControl>(popupName);

                if (IsDropDownOpen)
                {
                    if (popup == null)
                    {
                        var lstAllowed = new List<FrameworkElement>();
                        lstAllowed.Add(this);

                        popup = new PopupControl
                        {
                            Name = popupName,
                            CloseMode = PopupCloseMode.Tap,

                            MinWidth = ActualWidth,
                            MinHeight = 40,
                            MaxHeight = Math.Min(container.ActualHeight, MaxDropDownHeight),
                            Template = container.TryFindResource("DropDownListExPopupTemplate") as ControlTemplate,
                            HorizontalAlignment = HorizontalAlignment.Left,
                            VerticalAlignment = VerticalAlignment.Top,
                            AllowedOutsideElements = lstAllowed,
                            DataContext = this,
                        };
                        // The handlers are declared as null first so that the lambdas can refer to
                        // one another and remove themselves.
                        ParamEventHandler<bool> placed = null;
                        SizeChangedEventHandler containerSizeChanged = null;
                        RoutedEventHandler popupUnloaded = null;
                        // Takes the control's bounds in container coordinates and anchors at its
                        // bottom-left for RightBottom or its top-left for RightTop. The rotation
                        // of the control's transform to the container is passed along.
                        Action show = () =>
                        {
                            var bounds = this.GetBounds(container);
                            var rt = this.TransformToVisual(container) is Transform tr ? (Transformation2D)tr.Value : null;
                            var point = openPosition == PopupPosition.RightBottom ? new Point(bounds.X, bounds.Y + bounds.Height) : new Point(bounds.X, bounds.Y);
                            popup.ShowAtPoint(point, openPosition, null, rt.Rotation, ShowDelay);
                        };
                        // Detaches all three handlers before unloading the popup, so none of them
                        // fires again afterwards, then resets IsDropDownOpen.
                        Action close = () =>
                        {
                            container.SizeChanged -= containerSizeChanged;
                            popup.Placed -= placed;
                            popup.Unloaded -= popupUnloaded;
                            popup.Unload();
                            IsDropDownOpen = false;
                        };
                        // Runs for the first placement only, because it removes itself first. It
                        // scrolls the selected item into view. If the parameter is true, it shows
                        // the popup again anchored at the control's top using RightTop. That
                        // second placement does not come back here, so it cannot loop.
                        placed = (_, ex) =>
                         {
                             popup.Placed -= placed;
                             if (SelectedItem != null)
                             {
                                 var lb = popup.FindRecursiveChild<ListBoxEx>();
                                 lb?.ScrollIntoView(SelectedItem);
                             }
                             if (ex.Parameter)
                             {
                                 openPosition = PopupPosition.RightTop;
                                 show();
                                 return;
                             }
                         };
                        // Repositions the popup when the container resizes, but only while the
                        // popup is loaded, not disposed, and the new size is not empty.
                        containerSizeChanged = (_, ex) =>
                        {
                            if (popup?.IsLoaded == true && popup.IsDisposed() == false && ex.NewSize.IsNullOrEmpty() == false)
                                show();
                        };
                        popupUnloaded = (_, ex) =>
                        {
                            close();
                        };

                        container.SizeChanged += containerSizeChanged;
                        popup.Unloaded += popupUnloaded;
                        popup.Placed += placed;

                        // Spans every row and column, so a Grid container lets the popup cover its
                        // whole area.
                        Grid.SetColumnSpan(popup, int.MaxValue);
                        Grid.SetRowSpan(popup, int.MaxValue);
                        container.Children.Add(popup);
                        show();
                        return;
                    }
                    return;
                }
                // Closing path. Unloading leads to close, which sets IsDropDownOpen to false; it
                // is already false here, so no new change is raised.
                popup?.Unload();
            }
        }

        private void Control_Loaded(object sender, RoutedEventArgs e)
        {
            SetIsDropDownOpen();
        }

        /// <summary>
        /// A press on the element named ArrowCnt toggles the list directly and calls
        /// Gesture.ClearTap on this control. Every left press is marked handled, whatever element
        /// it started from.
        /// </summary>
        protected void Control_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var originalSource = e.OriginalSource as FrameworkElement;
            if (originalSource != null && originalSource.Name == "ArrowCnt")
            {
                IsDropDownOpen = !IsDropDownOpen;
                Gesture.ClearTap(this);
            }
            e.Handled = true;
        }


        /// <summary>
        /// Dragging is allowed only while the drop-down is closed.
        /// </summary>
        public bool CanDrag()
        {
            return IsDropDownOpen == false;
        }
    }
}
