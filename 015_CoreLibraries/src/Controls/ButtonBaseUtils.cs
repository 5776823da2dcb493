/*
 * Lets a ButtonBase show IsPressed under touch: a touch-down sets the protected IsPressed through
 * reflection, and it is cleared when that touch device lifts anywhere in the window or the element
 * unloads.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using CoreLibraries.Extensions;

namespace CoreLibraries.Controls
{
    public class ButtonBaseUtils
    {

        public static void RegisterIsPressedOnTouch(ButtonBase element)
        {
            var isPressedProperty = element.GetType().GetProperty("IsPressed");

            // Each touch-down gets its own handler pair, and an element that is not in a window is
            // ignored.
            element.PreviewTouchDown += (sx, ex) =>
            {
                var window = Window.GetWindow(element);
                if (window == null) return;

                int deviceId = ex.Device.GetId();
                System.Action remove = null;

                isPressedProperty.SetValue(element, true);

                EventHandler<TouchEventArgs> previewTouchUp = (sx2, ex2) =>
                {
                    if (ex2.Device.GetId() == deviceId)
                        remove?.Invoke();
                };
                RoutedEventHandler unloaded = (sx2, ex2) => { remove?.Invoke(); };

                window.PreviewTouchUp += previewTouchUp;
                element.Unloaded += unloaded;
                // This is assigned after subscribing, but the handlers read the captured variable
                // only when they run, so they see this teardown.
                remove = () =>
                {                  
                    window.PreviewTouchUp -= previewTouchUp;
                    element.Unloaded -= unloaded;
                    isPressedProperty.SetValue(element, false);
                };
            };
        }
    }
}
