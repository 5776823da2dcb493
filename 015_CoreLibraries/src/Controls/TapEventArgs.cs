/*
 * Event data for GestureCompleted in both gesture classes: device id, screen point and original
 * event source.
 */
using System;
using System.Windows;

namespace CoreLibraries.Controls
{
	public class TapEventArgs : EventArgs
	{
		public Point ScreenPoint { get; }

		public int Id { get; }

		public object Source { get; }

		public TapEventArgs(int id, Point screenPoint, object source)
		{
			Id = id;

			ScreenPoint = screenPoint;

			Source = source;
		}
	}
}
