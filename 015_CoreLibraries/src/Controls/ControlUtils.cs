/*
 * Attached properties for WPF elements. UniqueID lazily gives an element a Guid. IsFocused moves
 * keyboard focus, and waits for the element to become visible if it is hidden. ControlSize,
 * ControlMinSize and ControlMaxSize push their values into the element's Width/Height and min/max
 * limits. RegisterBoundsChangedEvent makes the element compare its bounds on every render frame
 * while it is loaded and raise the direct BoundsChanged event when they change. The teardown for
 * each bounds hookup is kept in a static map keyed by the element's UniqueID, so setting the
 * property again first undoes the earlier hookup.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CoreLibraries.Common;
using CoreLibraries.Extensions;

namespace CoreLibraries.Controls
{
    public class ControlUtils
    {
        /// <summary>
        /// With no default given, the Guid property starts as Guid.Empty, and GetUniqueID replaces
        /// that on first read.
        /// </summary>
        public static readonly DependencyProperty UniqueIDProperty = DependencyProperty.RegisterAttached("UniqueID", typeof(Guid), typeof(ControlUtils), new PropertyMetadata((PropertyChangedCallback)null));
        public static readonly DependencyProperty IsFocusedProperty = DependencyProperty.RegisterAttached("IsFocused", typeof(bool), typeof(ControlUtils), new FrameworkPropertyMetadata(false, OnIsFocusedPropertyChanged));
        public static readonly DependencyProperty ControlSizeProperty = DependencyProperty.RegisterAttached("ControlSize", typeof(Size), typeof(ControlUtils), new PropertyMetadata(default(Size), ControlSizeChanged));
        public static readonly DependencyProperty ControlMinSizeProperty = DependencyProperty.RegisterAttached("ControlMinSize", typeof(Size), typeof(ControlUtils), new PropertyMetadata(default(Size), ControlMinSizeChanged));
        public static readonly DependencyProperty ControlMaxSizeProperty = DependencyProperty.RegisterAttached("ControlMaxSize", typeof(Size), typeof(ControlUtils), new PropertyMetadata(default(Size), ControlMaxSizeChanged));
        public static readonly DependencyProperty RegisterBoundsChangedEventProperty = DependencyProperty.RegisterAttached("RegisterBoundsChangedEvent", typeof(bool), typeof(ControlUtils), new FrameworkPropertyMetadata(false, OnRegisterBoundsChangedEventChanged));


        public static readonly RoutedEvent BoundsChangedEvent = EventManager.RegisterRoutedEvent("BoundsChanged", RoutingStrategy.Direct, typeof(BoundsChangedEventHandler), typeof(ControlUtils));

        /// <summary>
        /// Maps "BoundsChanged_" plus an element's UniqueID to the action that unsubscribes that
        /// element's handlers, so each element has at most one live bounds hookup.
        /// </summary>
        private static Dictionary<string, Action> undoActions = new Dictionary<string, Action>();


        /// <summary>
        /// Removes the entry before running it, so a teardown that leads back here finds nothing
        /// and does not run twice.
        /// </summary>
        private static void RemoveAction(string key)
        {
            if (undoActions.TryRemove(key, out var removeAction))
                removeAction?.Invoke();
        }

        /// <summary>
        /// The first read stores a new Guid on the element, so later reads on the same element
        /// return the same key.
        /// </summary>
        public static Guid GetUniqueID(UIElement element)
        {
            var val = element.GetValue(UniqueIDProperty);
            if (Converter.IsNullOrEmptyOrDefault(val))
            {
                val = Guid.NewGuid();
                SetUniqueID(element, (Guid)val);
            }

            return (Guid)val;
        }

        public static void SetUniqueID(UIElement element, Guid value)
        {
            element.SetValue(UniqueIDProperty, value);
        }

        public static bool GetIsFocused(DependencyObject element)
        {
            return (bool)element.GetValue(IsFocusedProperty);
        }

        public static void SetIsFocused(DependencyObject element, bool value)
        {
            element.SetValue(IsFocusedProperty, value);
        }

        /// <summary>
        /// The callback runs only when the value actually changes, so setting true while it is
        /// already true does not refocus; set false and then true to do that.
        /// </summary>
        private static void OnIsFocusedPropertyChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
        {
            var target = element as UIElement;
            if (target == null)
                return;

            if (!(bool)args.NewValue)
            {
                target.IsVisibleChanged -= Target_IsVisibleChanged;

                // Focus is cleared both in the element's focus scope and from the keyboard, and
                // only if this element currently holds it.
                if (target.IsFocused)
                {
                    FocusManager.SetFocusedElement(FocusManager.GetFocusScope(target), null);
                    Keyboard.ClearFocus();
                }
            }
            else if (target.Focusable)
            {
                if (!target.IsVisible)
                {
                    // The handler stays attached until IsFocused goes false, so the element takes
                    // focus again each time it becomes visible.
                    target.IsVisibleChanged += Target_IsVisibleChanged;
                }
                else
                    target.Focus();
            }
        }

        private static void Target_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue == true)
            {
                var target = sender as UIElement;


                if (!(sender is UIElement))
                    return;

                target.Focus();

                // A TextBox gets its caret placed after the last character and is scrolled to the
                // end, so focus lands ready for appending.
                if (target is TextBox txt)
                {
                    txt.SelectionStart = txt.Text.Length;
                    txt.SelectionLength = 0;
                    txt.ScrollToEnd();
                }

            }
        }


        public static Size GetControlSize(FrameworkElement element)
        {
            var val = element.GetValue(ControlSizeProperty);
            if (val == null)
            {
                val = new Size(element.ActualWidth, element.ActualHeight);
                SetControlSize(element, (Size)val);
            }
            return (Size)val;
        }

        public static void SetControlSize(FrameworkElement element, Size value)
        {
            element.SetValue(ControlSizeProperty, value);
        }

        /// <summary>
        /// Negative sizes are clamped, e.g. a ControlSize of (-5, 20) gives Width 0 and Height 20.
        /// </summary>
        private static void ControlSizeChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var target = obj as FrameworkElement;
            var size = (Size)e.NewValue;
            target.Width = Math.Max(0, size.Width);
            target.Height = Math.Max(0, size.Height);
        }


        /// <summary>
        /// Reads the element's live MinWidth/MinHeight rather than the attached value, so limits
        /// set directly on the element also show up here.
        /// </summary>
        public static Size GetControlMinSize(FrameworkElement element)
        {
            return new Size(element.MinWidth, element.MinHeight);
        }

        public static void SetControlMinSize(FrameworkElement element, Size value)
        {
            element.SetValue(ControlMinSizeProperty, value);
        }

        private static void ControlMinSizeChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var target = obj as FrameworkElement;
            var size = (Size)e.NewValue;

            target.MinWidth = Math.Max(0, size.Width);
            target.MinHeight = Math.Max(0, size.Height);
        }


        public static Size GetControlMaxSize(FrameworkElement element)
        {
            return new Size(element.MaxWidth, element.MaxHeight);
        }

        public static void SetControlMaxSize(FrameworkElement element, Size value)
        {
            element.SetValue(ControlMaxSizeProperty, value);
        }

        private static void ControlMaxSizeChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var target = obj as FrameworkElement;
            var size = (Size)e.NewValue;

            target.MaxWidth = Math.Max(0, size.Width);
            target.MaxHeight = Math.Max(0, size.Height);
        }


        public static bool GetRegisterBoundsChangedEvent(FrameworkElement element)
        {
            return (bool)element.GetValue(RegisterBoundsChangedEventProperty);
        }

        public static void SetRegisterBoundsChangedEvent(FrameworkElement element, bool value)
        {
            element.SetValue(RegisterBoundsChangedEventProperty, value);
        }

        private static void OnRegisterBoundsChangedEventChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (obj is FrameworkElement el)
            {
                var key = "BoundsChanged_" + GetUniqueID(el);
                // Runs any earlier hookup's teardown first, so setting the property to true twice
                // does not stack Rendering handlers, and setting it to false only removes the
                // hookup.
                RemoveAction(key);

                if (Convert.ToBoolean(e.NewValue))
                {
                    FrameworkElement parentClipElement = null;
                    // Both start as zero Rects, so the first loaded frame raises the event unless
                    // the element and its clip bounds also compare equal to a zero Rect.
                    Rect lastBounds = new Rect();
                    Rect lastClipBounds = new Rect();

                    // Runs once per rendered frame and raises the event only when the element's
                    // bounds or its clip parent's bounds differ from the last values sent.
                    EventHandler onRendering = (s, ex) =>
                    {
                        if (!el.IsLoaded)
                            return;

                        var bounds = el.GetBounds();
                        var clipBounds = parentClipElement != null ? parentClipElement.GetBounds() : new Rect();

                        if (!lastBounds.IsEqual(bounds) || !lastClipBounds.IsEqual(clipBounds))
                        {
                            lastBounds = bounds;
                            lastClipBounds = clipBounds;

                            el.RaiseEvent(new BoundsChangedEventArgs(BoundsChangedEvent, lastBounds, clipBounds, parentClipElement));
                        }
                    };

                    RoutedEventHandler loaded = (sx, ex) =>
                    {
                        // The clip parent is looked up again on every load, because the element
                        // may have been moved to another parent.
                        parentClipElement = el.GetClipParent<Canvas>();
                        CompositionTarget.Rendering += onRendering;
                    };
                    RoutedEventHandler unloaded = (sx, ex) =>
                    {
                        // A disposed element drops its whole hookup; otherwise only the per-frame
                        // polling stops, and the Loaded handler stays so polling resumes on the
                        // next load.
                        if (el.IsDisposed())
                        {
                            RemoveAction(key);
                            return;
                        }
                        CompositionTarget.Rendering -= onRendering;
                    };

                    el.Loaded += loaded;
                    el.Unloaded += unloaded;
                    // Loaded has already fired for an element that is in the tree, so the handler
                    // is called directly to start polling.
                    if (el.IsLoaded)
                        loaded(el, null);

                    undoActions.AddOrUpdate(key, () =>
                    {
                        CompositionTarget.Rendering -= onRendering;
                        el.Loaded -= loaded;
                        el.Unloaded -= unloaded;
                    });
                }
            }
        }

        /// <summary>
        /// Input that is not a UIElement is ignored, and because the event is direct, handlers only
        /// fire on the element that raised it.
        /// </summary>
        public static void AddBoundsChangedHandler(DependencyObject d, BoundsChangedEventHandler handler)
        {
            (d as UIElement)?.AddHandler(BoundsChangedEvent, handler);
        }

        public static void RemoveBoundsChangedHandler(DependencyObject d, BoundsChangedEventHandler handler)
        {
            (d as UIElement)?.RemoveHandler(BoundsChangedEvent, handler);
        }

    }
}
