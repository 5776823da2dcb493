/*
 * Smooths a stream of stylus points into short quadratic Bezier pieces. AddItem keeps only the
 * three newest points. GetBezierPointCollection then draws a curve from the midpoint of the older
 * pair to the midpoint of the newer pair, with the middle point as the control point, so pieces
 * built after successive AddItem calls meet at shared midpoints. GetLastBezierPointCollection
 * supplies the closing piece, from the last midpoint to the final point.
 */
namespace CoreLibraries.Controls
{
    using System.Collections.Generic;
    using System.Windows.Input;

    public class BezierStroke
    {
        public List<StylusPoint> Items { get; }

        public BezierStroke()
        {
            this.Items = new List<StylusPoint>();
        }

        public void AddItem(StylusPoint point)
        {
            this.Items.Add(point);
            // Trims from the front so the window always holds at most the three newest points,
            // which are all the curve builder uses.
            while (Items.Count > 3)
            {
                this.Items.RemoveAt(0);
            }
        }

        public StylusPointCollection GetBezierPointCollection()
        {
            // With fewer than three points no curve is possible, so this returns null, the single
            // point, or the first point plus the midpoint of the pair.
            if (this.Items.Count <= 0) return null;
            else if (this.Items.Count == 1)
            {
                return new StylusPointCollection { this.Items[0] };
            }
            else if (this.Items.Count == 2)
            {
                return new StylusPointCollection { this.Items[0], this.GetMidPoint(this.Items[0], this.Items[1]) };
            }
            else
            {
                StylusPoint p4 = this.Items[this.Items.Count - 1];
                StylusPoint p3 = this.Items[this.Items.Count - 2];
                StylusPoint p2 = this.Items[this.Items.Count - 3];

                // The curve runs from the midpoint of p2 and p3 to the midpoint of p3 and p4, with
                // p3 as the control point.
                StylusPoint p1 = this.GetMidPoint(p2, p3);
                StylusPoint p5 = this.GetMidPoint(p3, p4);

                // The sample count scales with the Manhattan distance between the two ends, so
                // longer pieces get more points: for p1=(0,0) and p5=(15,0), distance 15 falls in
                // the over-10 band and gives 12 segments, 13 points.
                double distance = System.Math.Abs(p1.X - p5.X) + System.Math.Abs(p1.Y - p5.Y);
                int pointCount = 0;//点数

                if (distance > 20)
                {
                    pointCount = 20;
                }
                else if (distance > 10)
                {
                    pointCount = 12;
                }
                else if (distance > 4)
                {
                    pointCount = 8;
                }
                else if (distance > 2)
                {
                    pointCount = 4;
                }
                else
                {
                    pointCount = 1;
                }

                double t = 1.0 / pointCount;

                // Holds pointCount+1 entries because index 0 is the start point and samples
                // 1..pointCount end exactly at p5 when t1 reaches 1.
                StylusPoint[] points = new StylusPoint[pointCount + 1];
                points[0] = new StylusPoint(p1.X, p1.Y, p1.PressureFactor);

                for (int i = 1; i <= pointCount; i++)
                {
                    double t1 = i * t;

                    // These are the quadratic Bernstein weights (1-t)², 2(1-t)t and t². They are
                    // applied to X, Y and pressure alike, so pressure is blended along the curve
                    // as well.
                    double factor1 = System.Math.Pow(1 - t1, 2);
                    double factor2 = 2 * (1 - t1) * t1;
                    double factor3 = t1 * t1;

                    double x = factor1 * p1.X + factor2 * p3.X + factor3 * p5.X;
                    double y = factor1 * p1.Y + factor2 * p3.Y + factor3 * p5.Y;
                    double pressureFactor = factor1 * p1.PressureFactor + factor2 * p3.PressureFactor + factor3 * p5.PressureFactor;

                    points[i] = new StylusPoint(x, y, (float)pressureFactor);
                }

                return new StylusPointCollection(points);
            }
        }

        /// <summary>
        /// Closes a stroke with a straight piece from the midpoint of the last two points to the
        /// last point, the part that GetBezierPointCollection never reaches. It returns null with
        /// fewer than two points.
        /// </summary>
        public StylusPointCollection GetLastBezierPointCollection()
        {
            if (this.Items.Count >= 2)
            {
                StylusPoint p4 = this.Items[this.Items.Count - 1];
                StylusPoint p3 = this.Items[this.Items.Count - 2];

                return new StylusPointCollection { this.GetMidPoint(p3, p4), p4 };
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Averages position and pressure of two points; the result is the shared joint between
        /// consecutive curve pieces.
        /// </summary>
        private StylusPoint GetMidPoint(StylusPoint pt1, StylusPoint pt2)
        {
            StylusPoint point = new StylusPoint();
            point.X = (pt1.X + pt2.X) / 2;
            point.Y = (pt1.Y + pt2.Y) / 2;
            point.PressureFactor = (pt1.PressureFactor + pt2.PressureFactor) / 2;
            return point;
        }
    }
}
