/*
 * Immutable data for a completed swipe, set once in the constructor. Gesture's swipe completion
 * handler copies its id, point, direction and source into routed events.
 */
using System;
using System.Windows;

namespace CoreLibraries.Controls
{
    public class SwipeEventArgs : EventArgs
    {
        public Point ScreenPoint { get; }
        public int Id { get; }
        public object Source { get; }
        public SwipeDirection Direction { get; }


        public SwipeEventArgs(int id, Point screenPoint, SwipeDirection direction, object source)
        {
            Id = id;
            ScreenPoint = screenPoint;
            Direction = direction;
            Source = source;
        }
    }
}
