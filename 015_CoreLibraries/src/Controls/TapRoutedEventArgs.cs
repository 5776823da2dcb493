/*
 * Carries a device id and screen point for routed events. The three constructors pass nothing, the
 * routed event, or the routed event and source on to RoutedEventArgs.
 */
using System.Windows;

namespace CoreLibraries.Controls
{
	public class TapRoutedEventArgs : RoutedEventArgs
	{
		public Point ScreenPoint { get; }

		public int Id { get; }

		public TapRoutedEventArgs(int id, Point screenPoint)
		{
			Id = id;

			ScreenPoint = screenPoint;
		}

		public TapRoutedEventArgs(int id, Point screenPoint, RoutedEvent routedEvent) : base(routedEvent)
		{
			Id = id;

			ScreenPoint = screenPoint;
		}

		public TapRoutedEventArgs(int id, Point screenPoint, RoutedEvent routedEvent, object source) : base(routedEvent, source)
		{
			Id = id;

			ScreenPoint = screenPoint;
		}
	}
}
