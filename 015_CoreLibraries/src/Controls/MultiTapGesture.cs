/*
 * Detects single or repeated taps on a WPF element from left mouse button or touch input. Each
 * down on the element starts or extends an entry in pointsDictionary for its device. Window-level
 * move and up handlers track how far the pointer moved. On release, the up handler either discards
 * the entry, keeps it waiting for the next tap, or raises GestureCompleted once TapCount reaches
 * NumberOfTapsRequired. A sequence must finish within TimeLimit of its first down, and each tap
 * must stay within DistanceLimit. Window handlers stay attached only while some device is still
 * down, and finished entries waiting for another tap stay until replaced or purged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using CoreLibraries.Extensions;

namespace CoreLibraries.Controls
{
	public class MultiTapGesture : IGesture
	{
		/// <summary>
		/// Entries keyed by device id. EndTime null means the device is still down; a set EndTime
		/// means a tap finished and the entry waits for the next one.
		/// </summary>
		private readonly Dictionary<int, TapData> pointsDictionary = new Dictionary<int, TapData>();

		private readonly FrameworkElement _element;

		private Window window;

		private bool isDisposed;

		public bool AllowMultipleGesture { get; set; }

		/// <summary>
		/// Measured from the first down of a sequence, since StartTime is kept as taps are added.
		/// </summary>
		public TimeSpan TimeLimit { get; } = TimeSpan.FromMilliseconds(600);

		public int NumberOfTapsRequired { get; } = 1;

		public int DistanceLimit { get; set; } = 40;

		/// <summary>
		/// Greatest distance between a new down and the previous tap's point for the two to count
		/// as one sequence.
		/// </summary>
		private int DistanceLimitBetweenTap { get; set; } = 70;

		public event EventHandler<EventArgs> GestureCompleted;

		public event EventHandler Disposed;

		public MultiTapGesture(FrameworkElement element)
		{
			_element = element ?? throw new ArgumentNullException(nameof(element));

			AddElementEvents();
		}

		/// <summary>
		/// The get-only properties can be assigned here because this is a constructor.
		/// </summary>
		public MultiTapGesture(FrameworkElement element, int numberOfTapsRequired, TimeSpan timeLimit) : this(element)
		{
			NumberOfTapsRequired = numberOfTapsRequired;

			TimeLimit = timeLimit;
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

				int id = e.Device.GetId();

				if (!AllowMultipleGesture && _element.GetActiveInputDevices().Any(d => d.GetId() != id))
				{
					RemoveAllTapPoint();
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

				Point position = e.GetPosition(window);
				Point screenPoint = window.PointToScreen(position);

				var tapPoint = new TapData
				{
					Id = id,
					Source = e.OriginalSource,
					StartTime = DateTime.Now,
					ScreenPoint = screenPoint,
					TapCount = 1,
					MaxMovement = 0
				};

				// The update delegate runs when the device already has an entry. It starts over
				// with the fresh entry if one tap is enough, the old sequence has expired, or the
				// new down is more than DistanceLimitBetweenTap away. Otherwise it keeps
				// StartTime, moves the reference point to this down and counts one more tap.
				pointsDictionary.AddOrUpdate(id, tapPoint, (int k, TapData oldTapPoint) =>
				{
					if ((NumberOfTapsRequired == 1) || IsTapPointInvalid(oldTapPoint) || (screenPoint.GetDistance(oldTapPoint.ScreenPoint) > DistanceLimitBetweenTap))
					{
						return tapPoint;
					}

					oldTapPoint.ScreenPoint = screenPoint;
					oldTapPoint.MaxMovement = 0;
					oldTapPoint.TapCount += 1;
					oldTapPoint.EndTime = null;
					return oldTapPoint;
				});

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

			UpdateTapPoint(e);
		}

		private void Window_InputUp(object sender, InputEventArgs e)
		{
			if (e.IsMousePromotedFromTouch())
			{
				return;
			}

			var tapPoint = UpdateTapPoint(e);
			if (tapPoint != null)
			{
				// EndTime must be set before the validity check, which only judges finished taps.
				tapPoint.EndTime = DateTime.Now;

				if (IsTapPointInvalid(tapPoint))
				{
					pointsDictionary.Remove(tapPoint.Id);
				}
				else
				{
					// With two taps required and 600 ms: a down at 0 and up at 150 leaves TapCount
					// 1 and waits. A down at 300 raises it to 2, and an up at 400 completes. An up
					// at 700 would be past TimeLimit and be dropped instead.
					if (tapPoint.TapCount >= NumberOfTapsRequired)
					{
						var n = new TapEventArgs(tapPoint.Id, tapPoint.ScreenPoint, tapPoint.Source);

						GestureCompleted?.Invoke(_element, n);

						pointsDictionary.Remove(tapPoint.Id);
					}
				}
			}

			// Also purges other devices' finished entries that have since expired, and unhooks the
			// window once nothing is still down.
			RemoveInvalidTapPoint();
		}

		private void Window_MouseLeave(object sender, MouseEventArgs e)
		{
			RemoveTapPoint(e);
		}

		private void Window_TouchLeave(object sender, TouchEventArgs e)
		{
			RemoveTapPoint(e);
		}

		private TapData UpdateTapPoint(InputEventArgs e)
		{
			int id = e.Device.GetId();

			if (pointsDictionary.TryGetValue(id, out TapData tapPoint))
			{
				// The window may have been cleared by RemoveWindowEvents, so it is looked up
				// again. Null is returned if the element has no window.
				if (window == null)
				{
					window = Window.GetWindow(_element);
				}
				if (window == null)
				{
					return null;
				}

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
			pointsDictionary.TryRemove(id, out _);

			// Window handlers stay while any device is still down. Entries that only wait for
			// another tap don't need them, since the next down on the element hooks them again.
			bool hasPendingTapPoint = pointsDictionary.Any(pair => !pair.Value.EndTime.HasValue);
			if (!hasPendingTapPoint)
			{
				RemoveWindowEvents();
			}
		}

		private bool IsTapPointInvalid(TapData tapData)
		{
			// A press still down is never invalid. A finished tap becomes invalid once it moved
			// more than DistanceLimit or its sequence began more than TimeLimit ago, so an idle
			// entry expires whenever it is next checked.
			TimeSpan elapsedTime = DateTime.Now - tapData.StartTime;

			if (tapData.EndTime.HasValue)
			{
				if ((tapData.MaxMovement > DistanceLimit) || (elapsedTime > TimeLimit))
				{
					return true;
				}
			}

			return false;
		}

		private void RemoveInvalidTapPoint()
		{
			// Goes backwards by index with ElementAt, so removals do not disturb a live
			// enumerator.
			for (int i = (pointsDictionary.Count - 1); i >= 0; i--)
			{
				var pair = pointsDictionary.ElementAt(i);

				if (IsTapPointInvalid(pair.Value))
				{
					pointsDictionary.Remove(pair.Key);
				}
			}

			bool hasPendingTapPoint = pointsDictionary.Any(pair => !pair.Value.EndTime.HasValue);
			if (!hasPendingTapPoint)
			{
				RemoveWindowEvents();
			}
		}

		private void RemoveAllTapPoint()
		{
			pointsDictionary.Clear();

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
				// Every window handler is removed first, so the window listens only to the input
				// kind of the latest down, with each handler attached once.
				window.PreviewMouseMove -= Window_InputMove;
				window.PreviewMouseUp -= Window_InputUp;
				window.MouseLeave -= Window_MouseLeave;

				window.PreviewTouchMove -= Window_InputMove;
				window.PreviewTouchUp -= Window_InputUp;
				window.TouchLeave -= Window_TouchLeave;

				if (e is MouseEventArgs)
				{
					window.PreviewMouseMove += Window_InputMove;
					window.PreviewMouseUp += Window_InputUp;
					window.MouseLeave += Window_MouseLeave;
				}
				else
				{
					window.PreviewTouchMove += Window_InputMove;
					window.PreviewTouchUp += Window_InputUp;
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
				// Set first so AddWindowEvents and AddElementEvents do nothing afterwards.
				// Disposed is raised only once.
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

			public DateTime? EndTime { get; set; }

			public Point ScreenPoint { get; set; }

			public object Source { get; set; }

			public double MaxMovement { get; set; }

			public double TapCount { get; set; }
		}
	}
}
