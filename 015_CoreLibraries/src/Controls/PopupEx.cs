/*
 * A Popup that, while open, turns off PromoteMouseInTouch on a WindowEx that has pointer support
 * and turns it back on after closing. With AnchorPosition set, it calls Popup's non-public
 * UpdatePosition every 50 ms so the popup keeps following its placement target.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Reflection;

namespace CoreLibraries.Controls
{
    public class PopupEx : Popup
    {
        public static readonly DependencyProperty AnchorPositionProperty = DependencyProperty.RegisterAttached("AnchorPosition", typeof(bool), typeof(PopupEx), new PropertyMetadata(false));

        private WindowEx window;
        public bool AnchorPosition
        {
            get { return (bool)GetValue(AnchorPositionProperty); }
            set { SetValue(AnchorPositionProperty, value); }
        }

        public static void SetAnchorPosition(DependencyObject element, bool value)
        {
            element.SetValue(AnchorPositionProperty, value);
        }

        public bool GetAnchorPosition(DependencyObject element)
        {
            return (bool)element.GetValue(AnchorPositionProperty);
        }

        protected override void OnOpened(EventArgs e)
        {
            window = Window.GetWindow(this) as WindowEx;
            // Both flags must be true; the Closed handler that restores the setting is attached
            // only in that case and removes itself after running.
            if (window?.PromoteMouseInTouch == true)
            {
                if (window?.EnablePointerSupport == true)
                {
                    window.PromoteMouseInTouch = false;
                    this.Closed += PopupEx_Closed;
                }
            }
            if (AnchorPosition)
            {
                // Found through reflection; if the method is missing, mi is null and each tick
                // does nothing.
                var mi = typeof(Popup).GetMethod("UpdatePosition", BindingFlags.NonPublic | BindingFlags.Instance);

                timer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(50)
                };
                timer.Tick += (sx, ex) => { mi?.Invoke(this, null); };
                timer.Start();
            }
            base.OnOpened(e);
        }

        private DispatcherTimer timer;
        protected override void OnClosed(EventArgs e)
        {
            // A new timer is created on each open, and stopping it here ends the position updates.
            timer?.Stop();
            base.OnClosed(e);
        }

        private void PopupEx_Closed(object sender, EventArgs e)
        {
            this.Closed -= PopupEx_Closed;
            if (window != null)
            {
                window.PromoteMouseInTouch = true;
            }

        }
    }
}
