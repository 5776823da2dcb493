/*
 * Lets XAML switch tap, double-tap, hold and swipe recognition on or off for any FrameworkElement
 * through attached properties, and reports recognized gestures as attached routed events raised on
 * that element. Each element keeps its own lazily created ActiveGestures collection. Turning an
 * IsXEnabled property on builds one gesture object, copies the matching option properties into it,
 * subscribes to its GestureCompleted and Disposed events and adds it to that collection. Option
 * properties changed later are pushed into the live gesture found in the collection. Turning the
 * property off, or the gesture raising Disposed, detaches the handlers, disposes the gesture and
 * removes it from the collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace CoreLibraries.Controls
{
    /// <summary>
    /// Every member is static; the class serves only as the owner type for the attached properties
    /// and routed events registered below.
    /// </summary>
    public class Gesture
    {
        #region ***************** SWIPE *****************

        /// <summary>
        /// Default false. If a SwipeGesture already exists, the change callback copies the new
        /// value into it. Otherwise the value is read when IsSwipeEnabled turns on, so the two
        /// properties can be set in either order.
        /// </summary>
        public static readonly DependencyProperty AllowMultipleSwipeGestureProperty =
            DependencyProperty.RegisterAttached(
                "AllowMultipleSwipeGesture",
                typeof(bool),
                typeof(Gesture),
                new FrameworkPropertyMetadata(false, OnAllowMultipleSwipeGestureChanged));

        /// <summary>
        /// This Get/Set pair is what lets XAML write Gesture.AllowMultipleSwipeGesture. A null
        /// element throws when GetValue or SetValue is called on it.
        /// </summary>
        public static bool GetAllowMultipleSwipeGesture(FrameworkElement element)
        {
            return (bool)element.GetValue(AllowMultipleSwipeGestureProperty);
        }

        public static void SetAllowMultipleSwipeGesture(FrameworkElement element, bool value)
        {
            element.SetValue(AllowMultipleSwipeGestureProperty, value);
        }

        /// <summary>
        /// Finds the first SwipeGesture in the element's collection. If swipe is not enabled there
        /// is none, and the value simply stays on the property until a gesture is built. Calling
        /// GetActiveGestures here attaches an empty collection to the element if it had none.
        /// </summary>
        private static void OnAllowMultipleSwipeGestureChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var element = obj as FrameworkElement;
            if (element != null)
            {
                // The `as` cast yields null both when no swipe gesture is present and when the
                // collection lookup finds nothing, and the check below covers both.
                var swipeGesture = GetActiveGestures(element)?.FirstOrDefault(gesture => gesture is SwipeGesture) as SwipeGesture;
                if (swipeGesture != null)
                {
                    swipeGesture.AllowMultipleGesture = (bool)e.NewValue;
                }
            }
        }

        /// <summary>
        /// Registered under the name MaxSwipeTime, which matches the Get/Set pair that XAML uses.
        /// The default is two seconds, and the value feeds SwipeGesture.TimeLimit.
        /// </summary>
        public static readonly DependencyProperty SwipeMaxTimeProperty =
            DependencyProperty.RegisterAttached(
                "MaxSwipeTime",
                typeof(TimeSpan),
                typeof(Gesture),
                new FrameworkPropertyMetadata(TimeSpan.FromSeconds(2), OnMaxSwipeTimeChanged));

        public static TimeSpan GetMaxSwipeTime(FrameworkElement element)
        {
            return (TimeSpan)element.GetValue(SwipeMaxTimeProperty);
        }

        public static void SetMaxSwipeTime(FrameworkElement element, TimeSpan value)
        {
            element.SetValue(SwipeMaxTimeProperty, value);
        }

        /// <summary>
        /// Updates only a live gesture. For example, setting 500 ms after swipe is enabled sets
        /// TimeLimit to 500 ms at once, while setting it before enabling is picked up at creation.
        /// </summary>
        private static void OnMaxSwipeTimeChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var element = obj as FrameworkElement;
            if (element != null)
            {
                var swipeGesture = GetActiveGestures(element)?.FirstOrDefault(gesture => gesture is SwipeGesture) as SwipeGesture;
                if (swipeGesture != null)
                {
                    swipeGesture.TimeLimit = (TimeSpan)e.NewValue;
                }
            }
        }

        /// <summary>
        /// Master switch for swipe recognition: its change callback creates or tears down the
        /// SwipeGesture. WPF calls the callback only when the value actually changes, so setting
        /// true twice does not build a second gesture.
        /// </summary>
        public static readonly DependencyProperty IsSwipeEnabledProperty =
            DependencyProperty.RegisterAttached(
                "IsSwipeEnabled",
                typeof(bool),
                typeof(Gesture),
                new FrameworkPropertyMetadata(false, OnIsSwipeEnabledChanged));

        public static bool GetIsSwipeEnabled(FrameworkElement element)
        {
            return (bool)element.GetValue(IsSwipeEnabledProperty);
        }

        public static void SetIsSwipeEnabled(FrameworkElement element, bool value)
        {
            element.SetValue(IsSwipeEnabledProperty, value);
        }

        /// <summary>
        /// On true, builds and wires a SwipeGesture unless one is already in the collection. On
        /// false, disposes and removes the existing one if any. Through this property an element
        /// ends up with at most one SwipeGesture.
        /// </summary>
        private static void OnIsSwipeEnabledChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var element = obj as FrameworkElement;
            if (element != null)
            {
                var activeGestures = GetActiveGestures(element);
                var swipeGesture = activeGestures?.FirstOrDefault(gesture => gesture is SwipeGesture) as SwipeGesture;

                if ((bool)e.NewValue)
                {
                    if (swipeGesture == null)
                    {
                        // Options are copied from the element's current attached values, so that
                        // values set before enabling take effect.
                        swipeGesture = new SwipeGesture(element);
                        swipeGesture.AllowMultipleGesture = GetAllowMultipleSwipeGesture(element);
                        swipeGesture.TimeLimit = GetMaxSwipeTime(element);

                        // Both handlers are declared null first so each lambda can refer to its
                        // own variable and unsubscribe itself.
                        EventHandler dispose = null;
                        EventHandler<EventArgs> gestureComplete = null;

                        // Unsubscribes both handlers before resetting IsSwipeEnabled. If the
                        // gesture raises Disposed on its own, the property is still true, so
                        // SetIsSwipeEnabled re-enters OnIsSwipeEnabledChanged with false, which
                        // disposes and removes the gesture. Because the handlers are already gone,
                        // that second pass does not run this lambda again. When disposal came from
                        // the false branch instead, the property is already false and this set
                        // changes nothing.
                        dispose = (s, ex) =>
                        {
                            swipeGesture.GestureCompleted -= gestureComplete;
                            swipeGesture.Disposed -= dispose;
                            SetIsSwipeEnabled(element, false);
                        };

                        gestureComplete = (s, ex) =>
                        {
                            // Expects SwipeEventArgs from the gesture. The general Swipe event is
                            // raised first, then at most one direction-specific event, and a
                            // direction outside the four cases raises only Swipe. For example, a
                            // leftward swipe raises Swipe and then SwipeLeft, both with the same
                            // id, point and source.
                            var args = ex as SwipeEventArgs;
                            element.RaiseEvent(new SwipeRoutedEventArgs(args.Id, args.ScreenPoint, args.Direction, SwipeEvent, args.Source));

                            switch (args.Direction)
                            {
                                case SwipeDirection.Left:
                                    element.RaiseEvent(new SwipeRoutedEventArgs(args.Id, args.ScreenPoint, args.Direction, SwipeLeftEvent, args.Source));
                                    break;
                                case SwipeDirection.Right:
                                    element.RaiseEvent(new SwipeRoutedEventArgs(args.Id, args.ScreenPoint, args.Direction, SwipeRightEvent, args.Source));
                                    break;
                                case SwipeDirection.Up:
                                    element.RaiseEvent(new SwipeRoutedEventArgs(args.Id, args.ScreenPoint, args.Direction, SwipeUpEvent, args.Source));
                                    break;
                                case SwipeDirection.Down:
                                    element.RaiseEvent(new SwipeRoutedEventArgs(args.Id, args.ScreenPoint, args.Direction, SwipeDownEvent, args.Source));
                                    break;
                                default:
                                    break;
                            }
                        };

                        // Subscribes only after both lambdas exist. The gesture is then added to
                        // the collection so that later option changes, Clear calls and the disable
                        // branch can find it.
                        swipeGesture.Disposed += dispose;
                        swipeGesture.GestureCompleted += gestureComplete;

                        activeGestures.Add(swipeGesture);
                    }
                }
                else
                {
                    if (swipeGesture != null)
                    {
                        // Disposes before removing. If the gesture raises Disposed, the handler
                        // runs while the gesture is still listed, and its SetIsSwipeEnabled call
                        // changes nothing because the property is already false.
                        swipeGesture.Dispose();
                        activeGestures.Remove(swipeGesture);
                    }
                }
            }
        }

        /// <summary>
        /// Direct routing: the event is raised only on the element that owns the gesture and does
        /// not bubble to its ancestors.
        /// </summary>
        public static readonly RoutedEvent SwipeLeftEvent =
            EventManager.RegisterRoutedEvent(
                "SwipeLeft",
                RoutingStrategy.Direct,
                typeof(SwipeRoutedEventHandler),
                typeof(Gesture));

        /// <summary>
        /// The Add/Remove pairs let XAML attach handlers with Gesture.SwipeLeft syntax. A
        /// DependencyObject that is not a FrameworkElement is ignored without error.
        /// </summary>
        public static void AddSwipeLeftHandler(DependencyObject d, SwipeRoutedEventHandler handler)
        {
            var element = d as FrameworkElement;
            element?.AddHandler(SwipeLeftEvent, handler);
        }

        public static void RemoveSwipeLeftHandler(DependencyObject d, SwipeRoutedEventHandler handler)
        {
            var element = d as FrameworkElement;
            element?.RemoveHandler(SwipeLeftEvent, handler);
        }

        public static readonly RoutedEvent SwipeRightEvent =
            EventManager.RegisterRoutedEvent(
                "SwipeRight",
                RoutingStrategy.Direct,
                typeof(SwipeRoutedEventHandler),
                typeof(Gesture));

        public static void AddSwipeRightHandler(DependencyObject d, SwipeRoutedEventHandler handler)
        {
            var element = d as FrameworkElement;
            element?.AddHandler(SwipeRightEvent, handler);
        }

        public static void RemoveSwipeRightHandler(DependencyObject d, SwipeRoutedEventHandler handler)
        {
            var element = d as FrameworkElement;
            element?.RemoveHandler(SwipeRightEvent, handler);
        }

        public static readonly RoutedEvent SwipeUpEvent =
            EventManager.RegisterRoutedEvent(
                "SwipeUp",
                RoutingStrategy.Direct,
                typeof(SwipeRoutedEventHandler),
                typeof(Gesture));
             

        public static void AddSwipeUpHandler(DependencyObject d, SwipeRoutedEventHandler handler)
        {
            var element = d as FrameworkElement;
            element?.AddHandler(SwipeUpEvent, handler);
        }

        public static void RemoveSwipeUpHandler(DependencyObject d, SwipeRoutedEventHandler handler)
        {
            var element = d as FrameworkElement;
            element?.RemoveHandler(SwipeUpEvent, handler);
        }

        public static readonly RoutedEvent SwipeDownEvent =
            EventManager.RegisterRoutedEvent(
                "SwipeDown",
                RoutingStrategy.Direct,
                typeof(SwipeRoutedEventHandler),
                typeof(Gesture));

        public static void AddSwipeDownHandler(DependencyObject d, SwipeRoutedEventHandler handler)
        {
            var element = d as FrameworkElement;
            element?.AddHandler(SwipeDownEvent, handler);
        }

        public static void RemoveSwipeDownHandler(DependencyObject d, SwipeRoutedEventHandler handler)
        {
            var element = d as FrameworkElement;
            element?.RemoveHandler(SwipeDownEvent, handler);
        }

        /// <summary>
        /// Raised for every completed swipe, before the direction-specific event, so one handler
        /// can cover all directions by reading Direction.
        /// </summary>
        public static readonly RoutedEvent SwipeEvent =
            EventManager.RegisterRoutedEvent(
                "Swipe",
                RoutingStrategy.Direct,
                typeof(SwipeRoutedEventHandler),
                typeof(Gesture));

        public static void AddSwipeHandler(DependencyObject d, SwipeRoutedEventHandler handler)
        {
            var element = d as FrameworkElement;
            element?.AddHandler(SwipeEvent, handler);
        }

        public static void RemoveSwipeHandler(DependencyObject d, SwipeRoutedEventHandler handler)
        {
            var element = d as FrameworkElement;
            element?.RemoveHandler(SwipeEvent, handler);
        }

        /// <summary>
        /// Does nothing when swipe is not enabled on the element; otherwise it hands off to
        /// SwipeGesture.Clear. A null element throws inside GetActiveGestures.
        /// </summary>
        public static void ClearSwipe(FrameworkElement element)
        {
            var swipeGesture = GetActiveGestures(element).FirstOrDefault(g => g is SwipeGesture) as SwipeGesture;
            swipeGesture?.Clear();
        }

        #endregion ***************** SWIPE *****************

        #region ***************** HOLD *****************

        /// <summary>
        /// The hold options follow the swipe pattern: they are copied into a new HoldGesture at
        /// creation and pushed into the live one whenever they change.
        /// </summary>
        public static readonly DependencyProperty AllowMultipleHoldGestureProperty =
            DependencyProperty.RegisterAttached(
                "AllowMultipleHoldGesture",
                typeof(bool),
                typeof(Gesture),
                new FrameworkPropertyMetadata(false, OnAllowMultipleHoldGestureChanged));

        public static bool GetAllowMultipleHoldGesture(FrameworkElement element)
        {
            return (bool)element.GetValue(AllowMultipleHoldGestureProperty);
        }

        public static void SetAllowMultipleHoldGesture(FrameworkElement element, bool value)
        {
            element.SetValue(AllowMultipleHoldGestureProperty, value);
        }

        private static void OnAllowMultipleHoldGestureChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var element = obj as FrameworkElement;
            if (element != null)
            {
                var holdGesture = GetActiveGestures(element)?.FirstOrDefault(gesture => gesture is HoldGesture) as HoldGesture;
                if (holdGesture != null)
                {
                    holdGesture.AllowMultipleGesture = (bool)e.NewValue;
                }
            }
        }

        /// <summary>
        /// Default one second; the value becomes HoldGesture.HoldTime.
        /// </summary>
        public static readonly DependencyProperty HoldTimeProperty =
            DependencyProperty.RegisterAttached(
                "HoldTime",
                typeof(TimeSpan),
                typeof(Gesture),
                new FrameworkPropertyMetadata(TimeSpan.FromSeconds(1), OnHoldTimeChanged));

        public static TimeSpan GetHoldTime(FrameworkElement element)
        {
            return (TimeSpan)element.GetValue(HoldTimeProperty);
        }

        public static void SetHoldTime(FrameworkElement element, TimeSpan value)
        {
            element.SetValue(HoldTimeProperty, value);
        }

        private static void OnHoldTimeChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var element = obj as FrameworkElement;
            if (element != null)
            {
                var holdGesture = GetActiveGestures(element)?.FirstOrDefault(gesture => gesture is HoldGesture) as HoldGesture;
                if (holdGesture != null)
                {
                    holdGesture.HoldTime = (TimeSpan)e.NewValue;
                }
            }
        }

        public static readonly DependencyProperty IsHoldEnabledProperty =
            DependencyProperty.RegisterAttached(
                "IsHoldEnabled",
                typeof(bool),
                typeof(Gesture),
                new FrameworkPropertyMetadata(false, IsHoldEnabledChanged));

        public static bool GetIsHoldEnabled(FrameworkElement element)
        {
            return (bool)element.GetValue(IsHoldEnabledProperty);
        }

        public static void SetIsHoldEnabled(FrameworkElement element, bool value)
        {
            element.SetValue(IsHoldEnabledProperty, value);
        }

        /// <summary>
        /// Uses the same create and teardown scheme as swipe, keyed on the HoldGesture type.
        /// </summary>
        private static void IsHoldEnabledChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var element = obj as FrameworkElement;
            if (element != null)
            {
                var activeGestures = GetActiveGestures(element);
                var holdGesture = activeGestures?.FirstOrDefault(gesture => gesture is HoldGesture) as HoldGesture;

                if ((bool)e.NewValue)
                {
                    if (holdGesture == null)
                    {
                        holdGesture = new HoldGesture(element);
                        holdGesture.AllowMultipleGesture = GetAllowMultipleHoldGesture(element);
                        // Copying the current HoldTime here means a value set before enabling is
                        // honoured.
                        holdGesture.HoldTime = GetHoldTime(element);

                        EventHandler dispose = null;
                        EventHandler<EventArgs> gestureComplete = null;

                        // Unsubscribes before resetting IsHoldEnabled, so the re-entrant false
                        // pass, which disposes and removes the gesture, does not call back into
                        // this handler.
                        dispose = (s, ex) =>
                        {
                            holdGesture.GestureCompleted -= gestureComplete;
                            holdGesture.Disposed -= dispose;
                            SetIsHoldEnabled(element, false);
                        };

                        // Hold completion arrives as TapEventArgs and is raised as the single Hold
                        // routed event. There is no general-plus-specific pair as there is for
                        // swipe.
                        gestureComplete = (s, ex) =>
                        {
                            var args = ex as TapEventArgs;
                            element.RaiseEvent(new TapRoutedEventArgs(args.Id, args.ScreenPoint, HoldEvent, args.Source));
                        };

                        holdGesture.Disposed += dispose;
                        holdGesture.GestureCompleted += gestureComplete;

                        // Listed in the collection so that the option callbacks, ClearHold and the
                        // false branch can find it.
                        activeGestures.Add(holdGesture);
                    }
                }
                else
                {
                    if (holdGesture != null)
                    {
                        holdGesture.Dispose();
                        activeGestures.Remove(holdGesture);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the tap handler type, so Hold handlers share their signature with Tap and DoubleTap
        /// handlers.
        /// </summary>
        public static readonly RoutedEvent HoldEvent =
            EventManager.RegisterRoutedEvent(
                "Hold",
                RoutingStrategy.Direct,
                typeof(TapRoutedEventHandler),
                typeof(Gesture));

        public static void AddHoldHandler(DependencyObject d, TapRoutedEventHandler handler)
        {
            var element = d as FrameworkElement;
            element?.AddHandler(HoldEvent, handler);
        }

        public static void RemoveHoldHandler(DependencyObject d, TapRoutedEventHandler handler)
        {
            var element = d as FrameworkElement;
            element?.RemoveHandler(HoldEvent, handler);
        }

        /// <summary>
        /// Does nothing when hold is not enabled; otherwise it hands off to HoldGesture.Clear.
        /// </summary>
        public static void ClearHold(FrameworkElement element)
        {
            var holdGesture = GetActiveGestures(element).FirstOrDefault(g => g is HoldGesture) as HoldGesture;
            holdGesture?.Clear();
        }

        #endregion ***************** HOLD *****************

        #region ***************** DoubleTap *****************

        /// <summary>
        /// Double tap and tap both use MultiTapGesture. Every lookup tells them apart only by
        /// NumberOfTapsRequired: 2 in this region and 1 in the tap region.
        /// </summary>
        public static readonly DependencyProperty AllowMultipleDoubleTapGestureProperty =
            DependencyProperty.RegisterAttached(
                "AllowMultipleDoubleTapGesture",
                typeof(bool),
                typeof(Gesture),
                new FrameworkPropertyMetadata(false, OnAllowMultipleDoubleTapGestureChanged));

        public static bool GetAllowMultipleDoubleTapGesture(FrameworkElement element)
        {
            return (bool)element.GetValue(AllowMultipleDoubleTapGestureProperty);
        }

        public static void SetAllowMultipleDoubleTapGesture(FrameworkElement element, bool value)
        {
            element.SetValue(AllowMultipleDoubleTapGestureProperty, value);
        }

        private static void OnAllowMultipleDoubleTapGestureChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var element = obj as FrameworkElement;
            if (element != null)
            {
                var doubleTap = GetActiveGestures(element)?.FirstOrDefault(gesture => gesture is MultiTapGesture && (gesture as MultiTapGesture).NumberOfTapsRequired == 2) as MultiTapGesture;
                if (doubleTap != null)
                {
                    doubleTap.AllowMultipleGesture = (bool)e.NewValue;
                }
            }
        }

        public static readonly DependencyProperty IsDoubleTapEnabledProperty =
            DependencyProperty.RegisterAttached(
                "IsDoubleTapEnabled",
                typeof(bool),
                typeof(Gesture),
                new FrameworkPropertyMetadata(false, OnIsDoubleTapEnabledChanged));

        public static bool GetIsDoubleTapEnabled(FrameworkElement element)
        {
            return (bool)element.GetValue(IsDoubleTapEnabledProperty);
        }

        public static void SetIsDoubleTapEnabled(FrameworkElement element, bool value)
        {
            element.SetValue(IsDoubleTapEnabledProperty, value);
        }

        /// <summary>
        /// Same create and teardown scheme as swipe, except that the gesture is matched by both
        /// type and tap count.
        /// </summary>
        private static void OnIsDoubleTapEnabledChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var element = obj as FrameworkElement;
            if (element != null)
            {
                var activeGestures = GetActiveGestures(element);
                var doubleTapGesture = activeGestures?.FirstOrDefault(gesture => gesture is MultiTapGesture && (gesture as MultiTapGesture).NumberOfTapsRequired == 2) as MultiTapGesture;

                if ((bool)e.NewValue)
                {
                    if (doubleTapGesture == null)
                    {
                        // Created with 2 required taps and an 800 ms TimeSpan passed directly. No
                        // attached property exposes that TimeSpan, so only AllowMultiple is copied
                        // from the element.
                        doubleTapGesture = new MultiTapGesture(element, 2, TimeSpan.FromMilliseconds(800));
                        doubleTapGesture.AllowMultipleGesture = GetAllowMultipleDoubleTapGesture(element);

                        EventHandler dispose = null;
                        EventHandler<EventArgs> gestureComplete = null;

                        // Detaches both handlers before resetting IsDoubleTapEnabled, for the same
                        // re-entrancy reason as in the swipe region.
                        dispose = (s, ex) =>
                        {
                            doubleTapGesture.GestureCompleted -= gestureComplete;
                            doubleTapGesture.Disposed -= dispose;
                            SetIsDoubleTapEnabled(element, false);
                        };

                        // Raises DoubleTap on the element with the id, point and source taken from
                        // the gesture's TapEventArgs.
                        gestureComplete = (s, ex) =>
                        {
                            var args = ex as TapEventArgs;
                            element.RaiseEvent(new TapRoutedEventArgs(args.Id, args.ScreenPoint, DoubleTapEvent, args.Source));
                        };

                        doubleTapGesture.Disposed += dispose;
                        doubleTapGesture.GestureCompleted += gestureComplete;

                        activeGestures.Add(doubleTapGesture);
                    }
                }
                else
                {
                    if (doubleTapGesture != null)
                    {
                        doubleTapGesture.Dispose();
                        activeGestures.Remove(doubleTapGesture);
                    }
                }
            }
        }

        public static readonly RoutedEvent DoubleTapEvent =
            EventManager.RegisterRoutedEvent(
                "DoubleTap",
                RoutingStrategy.Direct,
                typeof(TapRoutedEventHandler),
                typeof(Gesture));

        public static void AddDoubleTapHandler(DependencyObject d, TapRoutedEventHandler handler)
        {
            var element = d as FrameworkElement;
            element?.AddHandler(DoubleTapEvent, handler);
        }

        public static void RemoveDoubleTapHandler(DependencyObject d, TapRoutedEventHandler handler)
        {
            var element = d as FrameworkElement;
            element?.RemoveHandler(DoubleTapEvent, handler);
        }

        /// <summary>
        /// Uses the same NumberOfTapsRequired == 2 test as the enable callback, so a single-tap
        /// gesture on the same element is left alone.
        /// </summary>
        public static void ClearDoubleTap(FrameworkElement element)
        {
            var doubleTapGesture = GetActiveGestures(element).FirstOrDefault(g => g is MultiTapGesture && (g as MultiTapGesture).NumberOfTapsRequired == 2) as MultiTapGesture;
            doubleTapGesture?.Clear();
        }

        #endregion ***************** DoubleTap *****************

        #region ***************** TAP *****************

        public static readonly DependencyProperty AllowMultipleTapGestureProperty =
            DependencyProperty.RegisterAttached(
                "AllowMultipleTapGesture",
                typeof(bool),
                typeof(Gesture),
                new FrameworkPropertyMetadata(false, OnAllowMultipleTapGestureChanged));

        public static bool GetAllowMultipleTapGesture(FrameworkElement element)
        {
            return (bool)element.GetValue(AllowMultipleTapGestureProperty);
        }

        public static void SetAllowMultipleTapGesture(FrameworkElement element, bool value)
        {
            element.SetValue(AllowMultipleTapGestureProperty, value);
        }

        private static void OnAllowMultipleTapGestureChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var element = obj as FrameworkElement;
            if (element != null)
            {
                // Matches only a single-tap MultiTapGesture, so changing this property never
                // touches the double-tap gesture.
                var tapGesture = GetActiveGestures(element)?.FirstOrDefault(gesture => gesture is MultiTapGesture && (gesture as MultiTapGesture).NumberOfTapsRequired == 1) as MultiTapGesture;
                if (tapGesture != null)
                {
                    tapGesture.AllowMultipleGesture = (bool)e.NewValue;
                }
            }
        }

        public static readonly DependencyProperty IsTapEnabledProperty =
            DependencyProperty.RegisterAttached(
                "IsTapEnabled",
                typeof(bool),
                typeof(Gesture),
                new FrameworkPropertyMetadata(false, OnIsTapEnabledChanged));

        public static bool GetIsTapEnabled(FrameworkElement element)
        {
            return (bool)element.GetValue(IsTapEnabledProperty);
        }

        public static void SetIsTapEnabled(FrameworkElement element, bool value)
        {
            element.SetValue(IsTapEnabledProperty, value);
        }

        /// <summary>
        /// Same scheme as double tap, but the gesture is matched by a tap count of 1.
        /// </summary>
        private static void OnIsTapEnabledChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var element = obj as FrameworkElement;
            if (element != null)
            {
                var activeGestures = GetActiveGestures(element);
                var tapGesture = activeGestures?.FirstOrDefault(gesture => gesture is MultiTapGesture && (gesture as MultiTapGesture).NumberOfTapsRequired == 1) as MultiTapGesture;

                if ((bool)e.NewValue)
                {
                    if (tapGesture == null)
                    {
                        // Built with the one-argument constructor. The lookups in this region find
                        // it only if it reports NumberOfTapsRequired == 1. Otherwise the false
                        // branch could not remove it, and enabling again would add another.
                        tapGesture = new MultiTapGesture(element);
                        tapGesture.AllowMultipleGesture = GetAllowMultipleTapGesture(element);

                        EventHandler dispose = null;
                        EventHandler<EventArgs> gestureComplete = null;

                        dispose = (s, ex) =>
                        {
                            tapGesture.GestureCompleted -= gestureComplete;
                            tapGesture.Disposed -= dispose;
                            SetIsTapEnabled(element, false);
                        };

                        // Raises Tap with the id, point and source taken from the gesture's
                        // TapEventArgs.
                        gestureComplete = (s, ex) =>
                        {
                            var args = ex as TapEventArgs;
                            element.RaiseEvent(new TapRoutedEventArgs(args.Id, args.ScreenPoint, TapEvent, args.Source));
                        };

                        tapGesture.Disposed += dispose;
                        tapGesture.GestureCompleted += gestureComplete;

                        activeGestures.Add(tapGesture);
                    }
                }
                else
                {
                    if (tapGesture != null)
                    {
                        tapGesture.Dispose();
                        activeGestures.Remove(tapGesture);
                    }
                }
            }
        }

        /// <summary>
        /// Tap shares Direct routing and the TapRoutedEventHandler type with DoubleTap and Hold.
        /// </summary>
        public static readonly RoutedEvent TapEvent =
            EventManager.RegisterRoutedEvent(
            "Tap",
            RoutingStrategy.Direct,
            typeof(TapRoutedEventHandler),
            typeof(Gesture));

        public static void AddTapHandler(DependencyObject d, TapRoutedEventHandler handler)
        {
            var element = d as FrameworkElement;
            element?.AddHandler(TapEvent, handler);
        }

        public static void RemoveTapHandler(DependencyObject d, TapRoutedEventHandler handler)
        {
            var element = d as FrameworkElement;
            element?.RemoveHandler(TapEvent, handler);
        }

        /// <summary>
        /// The null-conditional chain makes this a no-op when no single-tap gesture is present.
        /// </summary>
        public static void ClearTap(FrameworkElement element)
        {
            (GetActiveGestures(element)?.FirstOrDefault(g => g is MultiTapGesture && (g as MultiTapGesture).NumberOfTapsRequired == 1) as MultiTapGesture)?.Clear();
        }

        #endregion ***************** TAP *****************

        #region ***************** Shared *****************

        /// <summary>
        /// Read-only attached property: only code holding this private key can set the value, so
        /// outside code can change the collection's contents but cannot replace the collection. The
        /// cast picks the callback-only metadata constructor, which gives no change callback and a
        /// null default. Each element therefore gets its own collection from GetActiveGestures
        /// instead of sharing one default instance.
        /// </summary>
        private static readonly DependencyPropertyKey ActiveGesturesPropertyKey =
            DependencyProperty.RegisterAttachedReadOnly(
                "ActiveGestures",
                typeof(ObservableCollection<IGesture>),
                typeof(Gesture),
                new FrameworkPropertyMetadata((PropertyChangedCallback)null));

        public static readonly DependencyProperty ActiveGesturesProperty =
            ActiveGesturesPropertyKey.DependencyProperty;

        /// <summary>
        /// Never returns null. On the first call for an element it creates an empty collection and
        /// stores it through the private key, and later calls return that same instance. Every
        /// lookup in this class goes through here, so even a read attaches a collection to the
        /// element.
        /// </summary>
        public static ObservableCollection<IGesture> GetActiveGestures(DependencyObject element)
        {
            var activeGestures = element.GetValue(ActiveGesturesProperty) as ObservableCollection<IGesture>;
            if (activeGestures == null)
            {
                activeGestures = new ObservableCollection<IGesture>();
                SetActiveGestures(element, activeGestures);
            }

            return activeGestures;
        }

        /// <summary>
        /// Takes the private key, so only code inside this class can store or replace an element's
        /// collection.
        /// </summary>
        private static void SetActiveGestures(DependencyObject element, ObservableCollection<IGesture> value)
        {
            element.SetValue(ActiveGesturesPropertyKey, value);
        }

        #endregion ***************** Shared *****************

    }
}
