/*
 * Describes one pointer sample of a stroke: its key, position, the render size it was taken in,
 * state, mode, pressure and pen. Resize rescales the point and pen to a new size in place, and
 * Clone copies everything with its own pen.
 */
using System;
using System.Windows;
using System.Windows.Ink;

namespace CoreLibraries.Controls
{
    public class StrokeData
    {
        public string UID { get; set; }

        public Point Point { get; set; }
        public Size Size { get; set; }

        #region Stroke
        public StrokeState State { get; set; }

        public StrokeMode Mode { get; set; }
        /// <summary>
        /// The default of 0.5 applies whenever no pressure is set, as for up samples.
        /// </summary>
        public float PressureFactor { get; set; } = 0.5f;

        public DrawingAttributes DrawingAttributes { get; set; }
        #endregion

        /// <summary>
        /// Stamped in local time when the object is created.
        /// </summary>
        public DateTime Time { get; set; } = DateTime.Now;

        public string Tag { get; set; }

        public void Resize(Size newSize)
        {
            // Changes DrawingAttributes in place. InkCanvasEx gives every sample of a stroke the
            // same pen instance, so resizing one sample resizes them all unless it is cloned
            // first.
            Size oldSize = Size;
            Size = newSize;

            // Scales each axis by its own ratio. For example, 200x100 to 400x300 moves (50,20) to
            // (100,60), and a 2x2 pen becomes 4x6.
            Point = new Point(Point.X * newSize.Width / oldSize.Width, Point.Y * newSize.Height / oldSize.Height);

            DrawingAttributes.Width = DrawingAttributes.Width * newSize.Width / oldSize.Width;
            DrawingAttributes.Height = DrawingAttributes.Height * newSize.Height / oldSize.Height;
        }

        public StrokeData Clone()
        {
            return new StrokeData
            {
                UID = UID,

                Point = Point,
                Size = Size,

                State = State,
                Mode = Mode,
                PressureFactor = PressureFactor,
                DrawingAttributes = DrawingAttributes.Clone(),

                Time = Time,

                Tag = Tag,
            };
        }
    }

    public class StrokeDataEventArgs : EventArgs
    {
        /// <summary>
        /// Wraps one sample for event handlers, exposed read-only through StrokeData.
        /// </summary>
        private readonly StrokeData Data;

        public StrokeData StrokeData => Data;

        public StrokeDataEventArgs(StrokeData data)
        {
            Data = data;
        }
    }
}
