/*
 * Routed event arguments carrying a swipe's device id, screen point and direction. The three
 * constructors mirror the RoutedEventArgs constructors that take nothing, an event, or an event
 * and a source, and each sets the same three read-only values.
 */
using System.Windows;

namespace CoreLibraries.Controls {
    public class SwipeRoutedEventArgs : RoutedEventArgs {
        public Point ScreenPoint { get; }

        public int Id { get; }

        public SwipeDirection Direction { get; }

        public SwipeRoutedEventArgs(
          int id, Point screenPoint, SwipeDirection direction)
          : base() {
            this.Id = id;
            this.ScreenPoint = screenPoint;
            this.Direction = direction;
        }

        public SwipeRoutedEventArgs(
          int id, Point screenPoint, SwipeDirection direction, RoutedEvent routedEvent)
          : base(routedEvent) {
            this.Id = id;
            this.ScreenPoint = screenPoint;
            this.Direction = direction;
        }

        public SwipeRoutedEventArgs(
          int id, Point screenPoint, SwipeDirection direction, RoutedEvent routedEvent, object source)
          : base(routedEvent, source) {
            this.Id = id;
            this.ScreenPoint = screenPoint;
            this.Direction = direction;
        }
    }
}
