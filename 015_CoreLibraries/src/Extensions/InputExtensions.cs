/*
 * Helpers on WPF input event args that separate mouse events promoted from touch or stylus from
 * real mouse input, find where mouse, touch and manipulation events happened relative to a visual,
 * test whether an event lies over or inside an element, decide from the source's ancestors whether
 * a drag may start, and capture or release the mouse or a touch device through one call.
 * Manipulation events carry no single pointer, so GetPosition and IsOverElement fall back on
 * GetManipulatorDevices, which reads non-public fields of the event's device by reflection.
 * IsScrollable from the scroll viewer helpers feeds the drag decision.
 */
using CoreLibraries.Controls;
using CoreLibraries.Input;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Reflection;

namespace CoreLibraries.Extensions
{
    public static class InputExtensions
    {
        /// <summary>
        /// Non-public and static members are included so that GetManipulatorDevices can find
        /// private fields by name on the device's runtime type.
        /// </summary>
        const BindingFlags AllBindingFlags = BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Returns true when the specified InputEventArgs are likely fired as promoted from touch input.<br/>
        /// <br/>
        /// This is determined by checking if the mouse event has a valid stylus device, or if the source control is on a window with a primary touch pointer over it.<br/>
        /// StylusDevice with "Wacom One Pen" as TabletDevice Name is an exception and is not counted as stylus.
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        public static Boolean IsMousePromotedFromTouch(this InputEventArgs e)
        {
            // Only mouse events can be promoted; touch, stylus and manipulation args fall through
            // to false.
            if (e is MouseEventArgs mouseEventargs)
            {
                if (HasValidStylusDevice(mouseEventargs))
                    return true;

                // Check if event source is in window with touch
                if (e.OriginalSource is DependencyObject originalSourceControl)
                {
                    // GetWindow returns null for a source that is not hosted in a window, and the
                    // null-conditional chain then yields null, which is not == true.
                    var window = Window.GetWindow(originalSourceControl);
                    // Only a NativePointerDevice flagged IsPrimary counts; other touches over the
                    // window do not mark the mouse event as promoted.
                    if (window?.TouchesOver?.Any(d => d is NativePointerDevice device && device.IsPrimary) == true)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Determines event is MouseEventArgs and have a valid stylus device.
        /// Stylus Pen "Wacom One Pen" by touch is also counted as normal mouse.
        /// </summary>
        /// <param name="mouseEventargs"></param>
        /// <returns></returns>
        public static Boolean HasValidStylusDevice(MouseEventArgs mouseEventargs)
        {
            if (mouseEventargs.StylusDevice != null)
            {
                var tabletDevice = mouseEventargs.StylusDevice.TabletDevice;
                // A tablet whose name contains the pen name in the literal is treated as an
                // ordinary mouse. A null tablet device or name falls through and still counts as a
                // valid stylus.
                if (tabletDevice?.Name?.Contains("Wacom One Pen") == true)
                {
                    return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// InputDevice.PrimaryDevice Position
        /// </summary>
        /// <param name="inputDevice"></param>
        /// <param name="relativeTo"></param>
        /// <returns></returns>
        public static Point GetPosition(this InputDevice inputDevice, IInputElement relativeTo)
        {
            // Only touch devices report their own point; every other device, stylus included, is
            // answered with the current mouse position.
            if (inputDevice is TouchDevice touchDevice)
                return touchDevice.GetTouchPoint(relativeTo).Position;
            else
                return Mouse.GetPosition(relativeTo);
        }

        /// <summary>
        /// Yields at most two devices: the first entry of the device's "_manipulators" list, then
        /// its "_removedManipulator". Each is yielded only when the field exists and holds an
        /// InputDevice. This is a lazy iterator, so the reflection reruns on every enumeration; a
        /// caller that calls Any and then First reads the fields twice.
        /// </summary>
        public static IEnumerable<InputDevice> GetManipulatorDevices(this InputEventArgs e)
        {
            System.Reflection.FieldInfo field = e.Device.GetType().GetField("_manipulators", AllBindingFlags);
            if (field != null)
            {
                var array = field.GetValue(e.Device) as IList;
                if (array != null && array.Count > 0 && array[0] is InputDevice device0)
                    yield return device0;
            }
            field = e.Device.GetType().GetField("_removedManipulator", AllBindingFlags);
            if (field != null)
            {
                var removedDevice = field.GetValue(e.Device) as InputDevice;
                if (removedDevice != null)
                    yield return removedDevice;
            }
        }

        /// <summary>
        /// Returns default(Point), (0,0), for a null event, for an unsupported args type, or when a
        /// manipulation container is not a FrameworkElement. Callers cannot tell that result apart
        /// from a real position at the origin.
        /// </summary>
        public static Point GetPosition(this InputEventArgs e, Visual relativeTo)
        {
            if (e != null)
            {
                if (e is MouseEventArgs)
                    return ((MouseDevice)e.Device).GetPosition(relativeTo as IInputElement);
                else if (e is TouchEventArgs)
                    return ((TouchEventArgs)e).GetTouchPoint(relativeTo as IInputElement).Position;
                else if (e is ManipulationInertiaStartingEventArgs)
                {
                    // ManipulationOrigin is in the container's coordinates, so it is mapped
                    // through TransformToVisual into relativeTo. For example, an origin of (10,10)
                    // in a container placed at (50,0) inside relativeTo comes out as (60,10).
                    var args = ((ManipulationInertiaStartingEventArgs)e);
                    if (args.ManipulationContainer is FrameworkElement frameworkElement)
                        return frameworkElement.TransformToVisual(relativeTo).Transform(args.ManipulationOrigin);
                }
                else if (e is ManipulationStartedEventArgs)
                {
                    // Once one of these typed branches is entered, a container that is not a
                    // FrameworkElement goes straight to the default result. The name test further
                    // down is reached only by other Manipulation* args.
                    var args = ((ManipulationStartedEventArgs)e);
                    if (args.ManipulationContainer is FrameworkElement frameworkElement)
                        return frameworkElement.TransformToVisual(relativeTo).Transform(args.ManipulationOrigin);
                }
                else if (e is ManipulationDeltaEventArgs)
                {
                    var args = ((ManipulationDeltaEventArgs)e);
                    if (args.ManipulationContainer is FrameworkElement frameworkElement)
                        return frameworkElement.TransformToVisual(relativeTo).Transform(args.ManipulationOrigin);
                }
                else if (e is ManipulationCompletedEventArgs)
                {
                    var args = ((ManipulationCompletedEventArgs)e);
                    if (args.ManipulationContainer is FrameworkElement frameworkElement)
                        return frameworkElement.TransformToVisual(relativeTo).Transform(args.ManipulationOrigin);
                }
                // For other args get position from active primary device (Manipulators)
                else if (e.GetType().Name.StartsWith(nameof(Manipulation)) && relativeTo is IInputElement)
                {
                    // Covers args such as ManipulationStartingEventArgs and the boundary feedback
                    // args: the first device GetManipulatorDevices finds supplies the position,
                    // and finding none leaves the default.
                    var manipulatorDevices = e.GetManipulatorDevices();
                    if (manipulatorDevices.Any())
                        return manipulatorDevices.First().GetPosition(relativeTo as IInputElement);
                }
            }
            return default;
        }

        /// <summary>
        /// The mouse maps to 0 and any device that is neither mouse nor touch maps to -1; touch
        /// devices keep their own Id.
        /// </summary>
        public static int GetId(this InputDevice input)
        {
            if (input is MouseDevice)
                return 0;
            else if (input is TouchDevice)
                return ((TouchDevice)input).Id;
            else
                return -1;
        }

        /// <summary>
        /// Returns true if the event is in a rectangle and not in another child element above.
        /// </summary>
        /// <param name="e"></param>
        /// <param name="element"></param>
        /// <returns></returns>
        public static Boolean IsOverElement(this InputEventArgs e, Visual element)
        {
            // A null element or a hidden FrameworkElement is never hit. Events that are not
            // manipulations test the point from GetPosition, so an unsupported args type tests
            // (0,0).
            if (element == null)
                return false;

            // Check if visible
            if (element is FrameworkElement && ((FrameworkElement)element).IsVisible == false)
                return false;

            // Handle Manipulation events differently to other events
            if (e.GetType().Name.StartsWith(nameof(Manipulation)) && element is IInputElement)
            {
                // Check if any manipulation device is over the element
                foreach (InputDevice item in e.GetManipulatorDevices())
                    if (element.IsPointOverElement(item.GetPosition(element as IInputElement)))
                        return true;
                // Reached when no manipulator device is over the element, including when
                // reflection finds no devices at all.
                return false;
            }
            else
                return element.IsPointOverElement(e.GetPosition(element));
        }

        /// <summary>
        /// Returns true if original source of the event is inside the provided element
        /// </summary>
        /// <param name="e"></param>
        /// <param name="element"></param>
        /// <returns></returns>
        public static Boolean IsInElement(this InputEventArgs e, Visual element)
        {
            if (element == null)
                return false;

            // Only a Visual source is tested; a source that is not a Visual returns false.
            if (e.OriginalSource is Visual original)
                if (original == element || original.IsDescendantOf(element))
                    return true;
            return false;
        }

        /// <summary>
        /// Returns true if the source control is a descendend of specified type.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="e"></param>
        /// <returns></returns>
        public static Boolean IsInside<T>(this InputEventArgs e) where T : FrameworkElement
        {
            // True as soon as FindRecursiveParent<T> returns a match from the source; a source
            // that is not a DependencyObject gives false.
            if (e.OriginalSource is DependencyObject original)
                if (original.FindRecursiveParent<T>() != null)
                    return true;
            return false;
        }

        /// <summary>
        /// A type matches when the ancestor's runtime type is assignable to it, so subclasses
        /// count. With no types passed the predicate never matches and the result is false.
        /// </summary>
        public static Boolean IsInside(this InputEventArgs e, params Type[] types)
        {
            if (e.OriginalSource is DependencyObject original)
                if (original.FindRecursiveParent<DependencyObject>(el => {
                    var type = el.GetType();
                    foreach (var item in types)
                        if (item.IsAssignableFrom(type))
                            return true;
                    return false;
                }) != null)
                    return true;
            return false;
        }

        /// <summary>
        /// Returns true when the source is not a DependencyObject. Otherwise an IDraggableControl
        /// found by the ancestor search decides alone through CanDrag, and the blocking search is
        /// skipped.
        /// </summary>
        public static Boolean CanStartDrag(this InputEventArgs eventArgs)
        {
            if (eventArgs.OriginalSource is DependencyObject obj)
            {
                var parent = obj.FindRecursiveParent<DependencyObject>(el =>
                {
                    return (el is IDraggableControl);
                });

                if (parent is IDraggableControl control)
                    return control.CanDrag();

                // With no draggable control in the chain, the drag is vetoed by any ancestor that
                // is a button, popup, thumb, password box, editable text box, scroll viewer with
                // overflowing content, or element with manipulation enabled.
                var blockingParent = obj.FindRecursiveParent<DependencyObject>(el =>
                {
                    if (el is ButtonBase || el is ToggleButton || el is Popup || el is Thumb || el is PasswordBox)
                        return true;

                    if (el is TextBox textBox)
                        return !textBox.IsReadOnly;

                    // IsScrollable is true only when ScrollableWidth or ScrollableHeight is above
                    // 0, so a viewer whose content fits does not block.
                    if (el is ScrollViewer scrollViewer)
                        return scrollViewer.IsScrollable();

                    if (el is FrameworkElement frameworkElement)
                        if (frameworkElement.IsManipulationEnabled == true)
                            return true;

                    return false;
                });

                return blockingParent == null;
            }
            return true;
        }

        /// <summary>
        /// Returns what the capture call reports; any other device, such as a stylus, is not
        /// captured and gives false.
        /// </summary>
        public static Boolean CaptureDevice(this InputEventArgs e, UIElement element)
        {
            // Capture mouse
            if (e.Device is MouseDevice)
                return element.CaptureMouse();

            // Or capture touch
            else if (e.Device is TouchDevice touch)
                return element.CaptureTouch(touch);

            return false;
        }

        /// <summary>
        /// For the mouse, this returns true only when this element held the capture and released
        /// it; a capture held by another element is left alone and gives false.
        /// </summary>
        public static Boolean ReleaseCaptureDevice(this InputEventArgs e, UIElement element)
        {
            if (e.Device is MouseDevice)
            {
                if (element.IsMouseCaptured)
                {
                    element.ReleaseMouseCapture();
                    return true;
                }
            }
            else if (e.Device is TouchDevice touch)
                return element.ReleaseTouchCapture(touch);
            return false;
        }

        /// <summary>
        /// Touch capture is checked by comparing the device's Captured element with element by
        /// reference.
        /// </summary>
        public static Boolean IsDeviceCaptured(this InputEventArgs e, UIElement element)
        {
            if (e.Device is MouseDevice)
                return element.IsMouseCaptured;
            else if (e.Device is TouchDevice touch)
                return touch.Captured == element;
            return false;
        }
    }
}
