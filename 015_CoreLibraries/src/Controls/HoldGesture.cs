/*
 * Detects a press-and-hold on a WPF element. A left mouse button or touch down on the element
 * starts a one-shot timer for that input device. GestureCompleted is raised if the timer fires
 * before the device is released, leaves the window or moves more than DistanceLimit from where it
 * went down. Pending presses live in pointsDictionary, keyed by device id. The element's down
 * events add entries, and move, up and leave handlers on the containing window update or cancel
 * them. Window handlers are hooked on each down and unhooked once no presses remain, which also
 * forgets the cached window. Clear and Dispose cancel every pending press, and Dispose also
 * unhooks the element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using CoreLibraries.Extensions;

namespace CoreLibraries.Controls
{
	public class HoldGesture : IGesture
	{
		/// <summary>
		/// Pending presses keyed by the id GetId returns for the device. An entry lasts from the
		/// down until the hold fires, is released, moves too far or leaves the window.
		/// </summary>
		private readonly Dictionary<int, TapData> pointsDictionary = new Dictionary<int, TapData>();

		private readonly FrameworkElement _element;

		/// <summary>
		/// Window that the move, up and leave handlers are attached to. RemoveWindowEvents resets
		/// it to null, so the next down looks it up again.
		/// </summary>
		private Window window;

		private bool isDisposed;

		public bool AllowMultipleGesture { get; set; }

		public TimeSpan TimeLimit { get; set; } = TimeSpan.FromMilliseconds(600);

		public int NumberOfTapsRequired { get; set; } = 1;

		/// <summary>
		/// Compared with MaxMovement to cancel a press. With the default 50, a movement of 60
		/// cancels but exactly 50 does not.
		/// </summary>
		public int DistanceLimit { get; set; } = 50;

		/// <summary>
		/// How long a press must last before GestureCompleted. The default 1.5 seconds becomes a
		/// timer due time of 1500 ms.
		/// </summary>
		public TimeSpan HoldTime { get; set; } = TimeSpan.FromSeconds(1.5);

		public event EventHandler<EventArgs> GestureCompleted;

		public event EventHandler Disposed;

		public HoldGesture(FrameworkElement element)
		{
			_element = element ?? throw new ArgumentNullException(nameof(element));

			AddElementEvents();
		}

		private void Element_Unloaded(object sender, EventArgs e)
		{
			RemoveAllTapPoint();
		}

		private void Element_InputDown(object sender, InputEventArgs e)
		{
			try
			{
				if (e.IsMousePromotedFromTouch())
				{
					return;
				}

				if (window == null)
				{
					window = Window.GetWindow(_element);
				}
				if (window == null)
				{
					return;
				}

				int id = e.Device.GetId();

				// Unless AllowMultipleGesture is set, a second active device on the element
				// cancels every pending hold instead of starting one.
				if (!AllowMultipleGesture && _element.GetActiveInputDevices().Any(d => d.GetId() != id))
				{
					RemoveAllTapPoint();
					return;
				}

				Point position = e.GetPosition(window);
				Point screenPoint = window.PointToScreen(position);

				// Captured here on the UI thread because a System.Threading.Timer callback runs on
				// a thread-pool thread. If there is no context, the callback posts nothing and no
				// gesture is raised.
				SynchronizationContext context = SynchronizationContext.Current;

				var tapPoint = new TapData
				{
					Id = id,
					Source = e.OriginalSource,
					StartTime = DateTime.Now,
					ScreenPoint = screenPoint,
					MaxMovement = 0
				};

				// One-shot timer: it is due after HoldTime, and a period of -1 keeps it from
				// repeating.
				tapPoint.Timer = new Timer(d =>
				{
					context?.Post(t =>
					{
						// Runs on the UI thread, as the move and up handlers do, so the entry is
						// gone before handlers see the event.
						tapPoint.Timer?.Dispose();
						tapPoint.Timer = null;

						pointsDictionary.Remove(id);

						var n = new TapEventArgs(tapPoint.Id, tapPoint.ScreenPoint, tapPoint.Source);

						GestureCompleted?.Invoke(_element, n);
					}, null);
				}, null, (int)HoldTime.TotalMilliseconds, -1);

				pointsDictionary.AddOrUpdate(id, tapPoint);

				// Hooks the window for the kind of input that started this press, so moves and
				// releases are seen even outside the element.
				AddWindowEvents(e);
			}
			catch (Exception)
			{

			}
		}

		private void Window_InputMove(object sender, InputEventArgs e)
		{
			if (e.IsMousePromotedFromTouch())
			{
				return;
			}

			var tapPoint = UpdateTapPoint(e);
			if (tapPoint != null)
			{
				// Moving past DistanceLimit cancels the hold. The timer is disposed before the
				// entry is removed, so it no longer fires for this press.
				if (tapPoint.MaxMovement > DistanceLimit)
				{
					tapPoint.Timer?.Dispose();
					tapPoint.Timer = null;

					pointsDictionary.Remove(tapPoint.Id);

					if (pointsDictionary.Count <= 0)
					{
						RemoveWindowEvents();
					}
				}
			}
		}

		private void Window_InputUp(object sender, InputEventArgs e)
		{
			if (e.IsMousePromotedFromTouch())
			{
				return;
			}

			// A release before HoldTime cancels the hold. After the timer has fired, the entry is
			// already gone and UpdateTapPoint returns null.
			var tapPoint = UpdateTapPoint(e);
			if (tapPoint != null)
			{
				tapPoint.Timer?.Dispose();
				tapPoint.Timer = null;

				pointsDictionary.Remove(tapPoint.Id);
			}

			if (pointsDictionary.Count <= 0)
			{
				RemoveWindowEvents();
			}
		}

		private void Window_MouseLeave(object sender, MouseEventArgs e)
		{
			RemoveTapPoint(e);
		}

		private void Window_TouchLeave(object sender, TouchEventArgs e)
		{
			RemoveTapPoint(e);
		}

		/// <summary>
		/// Returns the pending entry for the event's device, or null if it has none. It raises
		/// MaxMovement to the largest distance seen so far from the down point.
		/// </summary>
		private TapData UpdateTapPoint(InputEventArgs e)
		{
			int id = e.Device.GetId();

			if (pointsDictionary.TryGetValue(id, out TapData tapPoint))
			{
				Point position = e.GetPosition(window);
				Point screenPoint = window.PointToScreen(position);

				tapPoint.MaxMovement = Math.Max(tapPoint.MaxMovement, tapPoint.ScreenPoint.GetDistance(screenPoint));
				return tapPoint;
			}

			return null;
		}

		private void RemoveTapPoint(InputEventArgs e)
		{
			int id = e.Device.GetId();
			if (pointsDictionary.TryRemove(id, out TapData tapPoint))
			{
				tapPoint.Timer?.Dispose();
				tapPoint.Timer = null;
			}

			if (pointsDictionary.Count <= 0)
			{
				RemoveWindowEvents();
			}
		}

		private void RemoveAllTapPoint()
		{
			// Walks backwards by index with ElementAt rather than enumerating, since a Dictionary
			// throws if it is changed during foreach.
			for (int i = (pointsDictionary.Count - 1); i >= 0; i--)
			{
				var pair = pointsDictionary.ElementAt(i);

				pair.Value.Timer?.Dispose();
				pair.Value.Timer = null;

				pointsDictionary.Remove(pair.Key);
			}

			RemoveWindowEvents();
		}

		private void AddWindowEvents(InputEventArgs e)
		{
			if (isDisposed)
			{
				return;
			}

			if (window != null)
			{
				if (e is MouseEventArgs)
				{
					// Removing before adding keeps each handler attached once, however many downs
					// occur.
					window.PreviewMouseMove -= Window_InputMove;
					window.PreviewMouseMove += Window_InputMove;

					window.PreviewMouseUp -= Window_InputUp;
					window.PreviewMouseUp += Window_InputUp;

					window.MouseLeave -= Window_MouseLeave;
					window.MouseLeave += Window_MouseLeave;
				}
				else
				{
					window.PreviewTouchMove -= Window_InputMove;
					window.PreviewTouchMove += Window_InputMove;

					window.PreviewTouchUp -= Window_InputUp;
					window.PreviewTouchUp += Window_InputUp;

					window.TouchLeave -= Window_TouchLeave;
					window.TouchLeave += Window_TouchLeave;
				}
			}
		}

		private void RemoveWindowEvents()
		{
			if (window != null)
			{
				window.PreviewMouseMove -= Window_InputMove;
				window.PreviewTouchMove -= Window_InputMove;

				window.PreviewMouseUp -= Window_InputUp;
				window.PreviewTouchUp -= Window_InputUp;

				window.MouseLeave -= Window_MouseLeave;
				window.TouchLeave -= Window_TouchLeave;

				window = null;
			}
		}

		private void AddElementEvents()
		{
			if (isDisposed)
			{
				return;
			}

			_element.PreviewMouseLeftButtonDown -= Element_InputDown;
			_element.PreviewMouseLeftButtonDown += Element_InputDown;

			_element.PreviewTouchDown -= Element_InputDown;
			_element.PreviewTouchDown += Element_InputDown;

			_element.Unloaded -= Element_Unloaded;
			_element.Unloaded += Element_Unloaded;
		}

		private void RemoveElementEvents()
		{
			_element.PreviewMouseLeftButtonDown -= Element_InputDown;
			_element.PreviewTouchDown -= Element_InputDown;

			_element.Unloaded -= Element_Unloaded;
		}

		public void Clear()
		{
			RemoveAllTapPoint();
		}

		public void Dispose()
		{
			if (!isDisposed)
			{
				// Set first so AddWindowEvents and AddElementEvents do nothing from here on.
				// Disposed is raised only on the first call.
				isDisposed = true;

				RemoveElementEvents();
				RemoveAllTapPoint();

				Disposed?.Invoke(this, EventArgs.Empty);
			}
		}

		private class TapData
		{
			public int Id { get; set; }

			public DateTime StartTime { get; set; }

			public Point ScreenPoint { get; set; }

			public object Source { get; set; }

			public double MaxMovement { get; set; }

			public Timer Timer { get; set; }
		}
	}
}
