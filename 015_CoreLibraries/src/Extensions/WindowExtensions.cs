/*
 * Extension helpers for WPF windows: the Try wrappers do nothing on null and swallow any
 * exception, IsModal reads a private Window field by reflection, and MakeDraggable moves a window
 * by left-button drag. MakeDraggable keeps its drag state in locals shared by four handlers: press
 * records a start point, move begins dragging past a threshold and shifts the window, release or
 * unload resets the state, and cancelling the token detaches them.
 */
using CoreLibraries.Common;
using System;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace CoreLibraries.Extensions {
    public static class WindowExtensions {
        public static void TryClose(this Window win) { try { win?.Close(); } catch { } }
        public static void TryShow(this Window win) { try { win?.Show(); } catch { } }
        public static void TryHide(this Window win) { try { win?.Hide(); } catch { } }
        public static void TryFocus(this FrameworkElement win) { try { win?.Focus(); } catch { } }
        public static void TryActivate(this Window win) { try { win?.Activate(); } catch { } }
        /// <summary>
        /// When the field lookup fails, the null-conditional passes null on, with false as the
        /// second argument.
        /// </summary>
        public static bool IsModal(this Window window) { return Converter.ToBoolean(typeof(Window).GetField("_showingAsDialog", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(window), false); }

        public static void MakeDraggable(this Window window, Func<MouseButtonEventArgs, bool?>? cancelDown = null, CancellationToken cancel = default) {
            var allowDrag = false;
            var startPosition = new Point();
            var isInDrag = false;

            var previewMouseLeftButtonDown = new MouseButtonEventHandler((object sender, MouseButtonEventArgs eventArgs) => {
                if (eventArgs.LeftButton != MouseButtonState.Pressed) { return; }
                // A maximized window is never moved.
                if (window.WindowState == WindowState.Maximized) { return; }
                // A true result vetoes this press; null or false lets it go on.
                if (cancelDown?.Invoke(eventArgs) == true) {
                    allowDrag = false;
                    return;
                }
                startPosition = eventArgs.GetPosition(window);
                isInDrag = false;
                allowDrag = eventArgs.CanStartDrag();
            });
            window.PreviewMouseLeftButtonDown += previewMouseLeftButtonDown;

            var mouseEventHandler = new MouseEventHandler((object sender, MouseEventArgs eventArgs) => {
                if (allowDrag && eventArgs.LeftButton == MouseButtonState.Pressed) {
                    if (!isInDrag) {
                        var pos = eventArgs.GetPosition(window);

                        var diffX = Math.Abs(startPosition.X - pos.X);
                        var diffY = Math.Abs(startPosition.Y - pos.Y);

                        // A 5-unit move on either axis starts the drag, e.g. a press at (10,10)
                        // and a move to (13,16) gives diffY 6.
                        if (diffX >= 5 || diffY >= 5) {
                            isInDrag = true;
                            // Capture keeps move events coming even when the pointer leaves the
                            // window.
                            window.CaptureMouse();
                        }
                    }
                    if (isInDrag) {
                        var pos = eventArgs.GetPosition(window);
                        // The start point is window-relative, so shifting by the offset keeps the
                        // grab point under the cursor: (13,16) against (10,10) moves Left by 3 and
                        // Top by 6.
                        window.Left += pos.X - startPosition.X;
                        window.Top += pos.Y - startPosition.Y;
                    }
                }
            });

            window.PreviewMouseMove += mouseEventHandler;

            var previewMouseLeftButtonUp = new MouseButtonEventHandler((object sender, MouseButtonEventArgs eventArgs) => {
                if (isInDrag | allowDrag) {
                    allowDrag = isInDrag = false;
                    window.ReleaseMouseCapture();
                }
            });
            window.PreviewMouseLeftButtonUp += previewMouseLeftButtonUp;

            var unloaded = new RoutedEventHandler((object sender, RoutedEventArgs eventArgs) => { allowDrag = isInDrag = false; });
            window.Unloaded += unloaded;

            // A default token never cancels, so the handlers then stay for the window's lifetime.
            cancel.Register(() => {
                window.PreviewMouseLeftButtonDown -= previewMouseLeftButtonDown;
                window.PreviewMouseMove -= mouseEventHandler;
                window.PreviewMouseLeftButtonUp -= previewMouseLeftButtonUp;
                window.Unloaded -= unloaded;
            });
        }
    }
}
