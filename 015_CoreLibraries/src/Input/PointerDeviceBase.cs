/*
 * Turns raw pointer down, move and up calls into WPF touch input. RaisePointerDown sets the
 * source, activates the device and reports Down. RaisePointerMove reports Move, but buffers moves
 * that are too quick or too small as intermediate points instead. RaisePointerUp reports Up and
 * deactivates the device. The last reported position and event type feed GetTouchPoint, and the
 * buffered points feed GetIntermediateTouchPoints. Moves and ups are ignored until a down has
 * activated the device.
 */
using CoreLibraries.Common;
using CoreLibraries.Extensions;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace CoreLibraries.Input
{
	public abstract class PointerDeviceBase : TouchDevice
	{
		#region Enums

		/// <summary>
		/// TouchMoveIntermediate marks that the most recent move was buffered rather than reported.
		/// </summary>
		protected enum EventType
		{
			None,
			TouchDown,
			TouchMove,
			TouchMoveIntermediate,
			TouchUp
		}

		#endregion

		private Point lastEventPosition;
		private EventType lastEventType;

		private const double movementThreshold = 1.0;
		/// <summary>
		/// Holds moves buffered since the last reported event. The list survives that event so
		/// GetIntermediateTouchPoints can return it, and it is cleared at the start of the next
		/// call unless the last move was itself buffered.
		/// </summary>
		private List<Point> intermediateMovePoint = new List<Point>();

		private DateTime lastEventTime = DateTime.MinValue;
		/// <summary>
		/// Milliseconds: a move arriving within this time after the last reported event is
		/// buffered.
		/// </summary>
		private readonly int timeThreshold = 8;

		/// <summary>
		/// Width and height of the contact rectangle, which is centred on the reported point.
		/// </summary>
		public Size PointerSize { get; set; }

		public float PressureFactor { get; set; }

		#region Constructor

		public PointerDeviceBase(int Id)
		: base(Id) { }

		#endregion

		#region Overrides Members

		public override TouchPointCollection GetIntermediateTouchPoints(IInputElement relativeTo)
		{
			var touchPoints = new TouchPointCollection();

			if (!(relativeTo is UIElement)) return touchPoints;

			foreach (Point pos in intermediateMovePoint)
			{
				Point relativePos;
				// Stored positions are treated as root-visual coordinates. They are converted only
				// when the target is a live descendant of the root; otherwise the raw position is
				// returned.
				if ((relativeTo as Visual) is Visual visual && visual.IsDisposed() == false && visual?.IsDescendantOf(this.ActiveSource.RootVisual) == true)
				{
					relativePos = this.ActiveSource.RootVisual.TransformToVisual(visual).Transform(pos);
				}
				else
				{
					relativePos = pos;
				}

				// Centred contact: PointerSize 10x6 gives Rect(-5, -3, 10, 6).
				Rect contact = new Rect(
					-this.PointerSize.Width / 2, -this.PointerSize.Height / 2,
					this.PointerSize.Width, this.PointerSize.Height);

				touchPoints.Add(new TouchPoint(this, relativePos, contact, TouchAction.Move));
			}

			return touchPoints;
		}

		public override TouchPoint GetTouchPoint(IInputElement relativeTo)
		{
			Point relativePos;
			// Uses the same conversion rule as the intermediate points, applied to the last
			// reported position.
			if ((relativeTo as Visual) is Visual visual && visual.IsDisposed() == false && visual?.IsDescendantOf(this.ActiveSource.RootVisual) == true)
			{
				relativePos = this.ActiveSource.RootVisual.TransformToVisual(visual).Transform(lastEventPosition);
			}
			else
			{
				relativePos = lastEventPosition;
			}

			Rect _contact = new Rect(
				-this.PointerSize.Width / 2, -this.PointerSize.Height / 2,
				this.PointerSize.Width, this.PointerSize.Height);

			TouchAction touchAction;

			// TouchDown and TouchUp map directly; None, TouchMove and TouchMoveIntermediate all
			// report as Move.
			if (this.lastEventType == EventType.TouchDown)
				touchAction = TouchAction.Down;

			else if (this.lastEventType == EventType.TouchUp)
				touchAction = TouchAction.Up;

			else
				touchAction = TouchAction.Move;

			return new TouchPoint(this, relativePos, _contact, touchAction);
		}

		#endregion

		#region Public Methods

		public void RaisePointerDown(PresentationSource activeSource, Point position)
		{
			// Buffered points are kept only when the previous call buffered a move.
			if (this.lastEventType != EventType.TouchMoveIntermediate)
				this.intermediateMovePoint.Clear();


			this.lastEventPosition = position;
			this.lastEventTime = DateTime.Now;
			this.lastEventType = EventType.TouchDown;

			// The source must be set before Activate, because a TouchDevice cannot be activated
			// without an active source.
			this.SetActiveSource(activeSource);

			if (this.IsActive == false)
				this.Activate();

			this.ReportDown();
		}

		public bool RaisePointerMove(Point position)
		{
			return this.CoalesceEvents(position);
		}

		public void RaisePointerUp()
		{
			// An up without a preceding down is ignored.
			if (this.IsActive == false)
				return;

			if (this.lastEventType != EventType.TouchMoveIntermediate)
				this.intermediateMovePoint.Clear();

			// The position is not updated, so the Up touch point reports the last down or reported
			// move position.
			this.lastEventTime = DateTime.Now;
			this.lastEventType = EventType.TouchUp;

			// Up is reported before Deactivate because an inactive device cannot report.
			this.ReportUp();

			if (this.IsActive == true)
				this.Deactivate();
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Returns true when a Move was reported and false when the move was buffered or the device
		/// is inactive.
		/// </summary>
		protected bool CoalesceEvents(Point position)
		{
			if (this.IsActive == false)
				return false;

			// Elapsed time is measured from the last reported event, not from the last buffered
			// move.
			var timeSiceLastEvent = DateTime.Now - this.lastEventTime;

			if (this.lastEventType != EventType.TouchMoveIntermediate)
				this.intermediateMovePoint.Clear();

			// Buffering applies only after a move, so the first move after a down is always
			// reported.
			if (this.lastEventType == EventType.TouchMove ||
				this.lastEventType == EventType.TouchMoveIntermediate)
			{
				// Example: last report at (0,0) 20 ms ago; a new point (0.4,0.3) has length 0.5,
				// whose ceiling 1 is within the threshold, so it is buffered. A new point (3,4)
				// has ceiling 5 and 20 ms exceeds 8, so it is reported.
				if (timeSiceLastEvent.TotalMilliseconds <= this.timeThreshold ||
					Math.Ceiling((position - this.lastEventPosition).Length) <= PointerDeviceBase.movementThreshold)
				{
					this.intermediateMovePoint.Add(position);
					this.lastEventType = EventType.TouchMoveIntermediate;

					return false;
				}
			}

			this.lastEventPosition = position;
			this.lastEventTime = DateTime.Now;
			this.lastEventType = EventType.TouchMove;

			this.ReportMove();

			return true;
		}

		#endregion
	}
}
