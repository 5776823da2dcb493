/*
 * Detects swipes on a FrameworkElement from mouse or touch. A press on the element stores a
 * TapData for its device id and hooks move, up and leave handlers on the containing window. Moves
 * track the current direction and the longest distance travelled in that direction. On up or leave
 * the entry is removed, and GestureCompleted fires if the press lasted at most TimeLimit, moved at
 * least MinimumDistance and has a direction. Window handlers are dropped whenever no entries
 * remain, and Dispose unhooks everything once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using CoreLibraries.Extensions;

namespace CoreLibraries.Controls {
    public class SwipeGesture : IGesture, IDisposable {
        public event EventHandler<EventArgs> GestureCompleted;
        public event EventHandler Disposed;

        private readonly FrameworkElement _element;

        /// <summary>
        /// Looked up at the first press and reset to null when window handlers are removed, so the
        /// next press looks it up again.
        /// </summary>
        private Window window;

        /// <summary>
        /// When false, a press while another device is active on the element clears all tracking
        /// and starts nothing.
        /// </summary>
        public bool AllowMultipleGesture { get; set; }

        public TimeSpan TimeLimit { get; set; } = TimeSpan.FromSeconds(2d);

        /// <summary>
        /// Compared against MaxMovement, which is measured in element coordinates from GetPosition.
        /// </summary>
        public int MinimumDistance { get; set; } = 45;

        private readonly Dictionary<int, TapData> pointsDictionary = new Dictionary<int, TapData>();

        private bool isDisposed;

        public SwipeGesture(FrameworkElement element) {
            _element = element ?? throw new ArgumentNullException(nameof(element));
            AddElementEvents();
        }

        public SwipeGesture(FrameworkElement element, TimeSpan timeLimit) : this(element) {
            TimeLimit = timeLimit;
        }

        public SwipeGesture(FrameworkElement element, TimeSpan timeLimit, int minimumDistance)
            : this(element) {
            TimeLimit = timeLimit;
            MinimumDistance = minimumDistance;
        }

        private void Element_Unloaded(object sender, EventArgs e) {
            RemoveAllTapPoint();
        }

        private void Element_InputDown(object sender, InputEventArgs e) {
            try {
                // Mouse events promoted from touch are ignored so one touch is not tracked twice.
                if (e.IsMousePromotedFromTouch())
                    return;
                if (window == null)
                    window = Window.GetWindow(_element);
                if (window == null)
                    return;
                var deviceId = e.Device.GetId();
                if (!AllowMultipleGesture && _element.GetActiveInputDevices(true).Any(d => d.GetId() != deviceId)) {
                    RemoveAllTapPoint();
                    return;
                }
                var posInElement = e.GetPosition(_element);
                // The screen position is taken only at press time and is what the swipe event
                // reports.
                var screenPos = _element.PointToScreen(posInElement);
                var data = new TapData {
                    Id = deviceId,
                    Source = e.OriginalSource,
                    StartTime = DateTime.Now,
                    ScreenPoint = screenPos,
                    Point = posInElement,
                    MaxMovement = 0d,
                };
                // A new press from the same device replaces its earlier entry.
                pointsDictionary.AddOrUpdate(deviceId, data);
                // Only the handler set for this input kind (mouse or touch) is hooked.
                AddWindowEvents(e);
            }
            catch (Exception) {
            }
        }

        private void Window_InputMove(object sender, InputEventArgs e) {
            if (e.IsMousePromotedFromTouch())
                return;
            var data = UpdateTapPoint(e);
            // A pointer held longer than TimeLimit is dropped during the move, so its later up
            // raises nothing.
            if (data != null && DateTime.Now - data.StartTime > TimeLimit)
                pointsDictionary.Remove(data.Id);
            if (pointsDictionary.Count <= 0)
                RemoveWindowEvents();
        }

        private void Window_InputUp(object sender, InputEventArgs e) {
            if (e.IsMousePromotedFromTouch())
                return;
            RemoveAndEvaluateTapPoint(e);
        }

        private void Window_MouseLeave(object sender, MouseEventArgs e) {
            RemoveAndEvaluateTapPoint(e);
        }

        private void Window_TouchLeave(object sender, TouchEventArgs e) {
            RemoveAndEvaluateTapPoint(e);
        }

        /// <summary>
        /// The distance is measured from a baseline point, not from the previous sample. When the
        /// computed direction changes, the baseline moves to the current position and MaxMovement
        /// resets to 0, so only movement in the final direction counts. Example: the baseline is
        /// (0,0) with the same direction at (30,0) and then (50,0), giving MaxMovement 50. A move
        /// that changes direction resets it to 0.
        /// </summary>
        private TapData UpdateTapPoint(InputEventArgs e) {
            if (pointsDictionary.TryGetValue(e.Device.GetId(), out var data)) {
                var pos = e.GetPosition(_element);
                var direction = GetDirection(data.Point, pos);
                if (direction != data.Direction) {
                    data.Direction = direction;
                    data.Point = pos;
                    data.MaxMovement = 0d;
                }
                else {
                    var distance = Math.Abs(data.Point.GetDistance(pos));
                    data.MaxMovement = Math.Max(data.MaxMovement, distance);
                }
                return data;
            }
            return null;
        }

        /// <summary>
        /// With delta 30 the bands are -30..30 for Left, 60..120 for Down, -210..-150 and 150..210
        /// for Right, and -120..-60 for Up. The gaps between them return None. For example, an
        /// angle of 45 gives None, and such a swipe never fires.
        /// </summary>
        private SwipeDirection GetDirection(Point point1, Point point2, int delta = 30) {
            var v = point1.AngleFromPoint(point2);
            if (v >= -delta && v <= delta)
                return SwipeDirection.Left;
            if (v >= 90 - delta && v <= 90 + delta)
                return SwipeDirection.Down;
            if (v >= -180 - delta && v <= -180 + delta)
                return SwipeDirection.Right;
            if (v >= 180 - delta && v <= 180 + delta)
                return SwipeDirection.Right;
            if (v >= -90 - delta && v <= -90 + delta)
                return SwipeDirection.Up;
            return SwipeDirection.None;
        }

        private void RemoveAndEvaluateTapPoint(InputEventArgs e) {
            // The final movement is counted first; the entry is then removed, so a later leave or
            // up for the same device raises nothing.
            UpdateTapPoint(e);
            if (pointsDictionary.TryRemove(e.Device.GetId(), out var data)) {
                // All three tests must pass: within TimeLimit, at least MinimumDistance in the
                // last direction, and a direction other than None.
                if (DateTime.Now - data.StartTime <= TimeLimit &&
                    data.MaxMovement >= MinimumDistance &&
                    data.Direction != SwipeDirection.None) {
                    var args = new SwipeEventArgs(data.Id, data.ScreenPoint, data.Direction, data.Source);
                    GestureCompleted?.Invoke(_element, args);
                }
            }
            if (pointsDictionary.Count <= 0)
                RemoveWindowEvents();
        }

        private void RemoveAllTapPoint() {
            pointsDictionary.Clear();
            RemoveWindowEvents();
        }

        /// <summary>
        /// Every window handler is removed before hooking, so repeated presses do not stack
        /// handlers. A touch press therefore unhooks the mouse handlers, and the reverse. Nothing
        /// is hooked after Dispose.
        /// </summary>
        private void AddWindowEvents(InputEventArgs e) {
            if (isDisposed)
                return;
            if (window != null) {
                window.PreviewMouseMove -= Window_InputMove;
                window.PreviewMouseUp -= Window_InputUp;
                window.MouseLeave -= Window_MouseLeave;
                window.PreviewTouchMove -= Window_InputMove;
                window.PreviewTouchUp -= Window_InputUp;
                window.TouchLeave -= Window_TouchLeave;
                if (e is MouseEventArgs) {
                    window.PreviewMouseMove += Window_InputMove;
                    window.PreviewMouseUp += Window_InputUp;
                    window.MouseLeave += Window_MouseLeave;
                }
                else {
                    window.PreviewTouchMove += Window_InputMove;
                    window.PreviewTouchUp += Window_InputUp;
                    window.TouchLeave += Window_TouchLeave;
                }
            }
        }

        /// <summary>
        /// Clearing window makes the next press call Window.GetWindow again.
        /// </summary>
        private void RemoveWindowEvents() {
            if (window != null) {
                window.PreviewMouseMove -= Window_InputMove;
                window.PreviewTouchMove -= Window_InputMove;
                window.PreviewMouseUp -= Window_InputUp;
                window.PreviewTouchUp -= Window_InputUp;
                window.MouseLeave -= Window_MouseLeave;
                window.TouchLeave -= Window_TouchLeave;
                window = null;
            }
        }

        /// <summary>
        /// Removing each handler before adding it keeps one subscription even if this runs twice.
        /// </summary>
        private void AddElementEvents() {
            if (isDisposed)
                return;
            _element.PreviewMouseLeftButtonDown -= Element_InputDown;
            _element.PreviewMouseLeftButtonDown += Element_InputDown;
            _element.PreviewTouchDown -= Element_InputDown;
            _element.PreviewTouchDown += Element_InputDown;
            _element.Unloaded -= Element_Unloaded;
            _element.Unloaded += Element_Unloaded;
        }

        private void RemoveElementEvents() {
            _element.PreviewMouseLeftButtonDown -= Element_InputDown;
            _element.PreviewTouchDown -= Element_InputDown;
            _element.Unloaded -= Element_Unloaded;
        }

        public void Clear() {
            RemoveAllTapPoint();
        }

        /// <summary>
        /// Only the first call does any work, and Disposed is raised once.
        /// </summary>
        public void Dispose() {
            if (!isDisposed) {
                isDisposed = true;
                RemoveElementEvents();
                RemoveAllTapPoint();
                Disposed?.Invoke(this, EventArgs.Empty);
            }
        }

        #region Private Classes

        /// <summary>
        /// Per-device press state. Point is the baseline in element coordinates and moves when the
        /// direction changes. ScreenPoint is the press position.
        /// </summary>
        private class TapData {
            public int Id { get; set; }
            public DateTime StartTime { get; set; }
            public Point ScreenPoint { get; set; }
            public Point Point { get; set; }
            public object Source { get; set; }
            public SwipeDirection Direction { get; set; }
            public double MaxMovement { get; set; }
        }
        #endregion
    }
}
