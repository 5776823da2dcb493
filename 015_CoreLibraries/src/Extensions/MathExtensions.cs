/*
 * Vector, point, size and rectangle geometry in degrees: clamping vector lengths and values,
 * signed angles between vectors and rotation, sorting a movement vector into horizontal, vertical
 * or one of four directions, closest points between two transformed rectangles, segment
 * intersection, centres, distances and tolerant rectangle comparison. The rectangle-distance group
 * rests on private helpers. FindIntersection solves both segment lines in parametric form and
 * FindDistanceFromSegment projects a point onto a segment. FindDistanceBetweenSegments combines
 * them for each edge pair that GetShortDistance enumerates, and GetIntersectionPoint reuses
 * FindIntersection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace CoreLibraries.Extensions
{
    public static class MathExtensions
    {
        /// <summary>
        /// Both components are scaled by one factor, so the direction is kept. For example, (6,8)
        /// has length 10; with maxLenght 5 the factor is 0.5, giving (3,4). Vectors within the
        /// limit come back unchanged.
        /// </summary>
        public static Vector LimitVector(this Vector vector, Double maxLenght)
        {
            if (Math.Abs(vector.Length) > maxLenght)
            {
                var correction = maxLenght / Math.Abs(vector.Length);
                vector.X *= correction;
                vector.Y *= correction;
            }
            return vector;
        }

        public static Double AngleFromVector(this Vector a, Vector b)
        {
            // The cosine is clamped to [-1,1] because floating-point rounding can push the
            // quotient just outside that range, where Math.Acos returns NaN.
            var cosineValue = (a.X * b.X + a.Y * b.Y) / (a.Length * b.Length);
            if (cosineValue > 1.0)
                cosineValue = 1.0d;
            else if (cosineValue < -1.0)
                cosineValue = -1.0d;

            // The sign of the 2D cross product gives the turn direction, so the result lies in
            // [-180,180]. For example, a=(0,1) and b=(1,0) give a dot product of 0, hence 90, and
            // a cross product of 0*0-1*1 = -1, which is negative, hence -90.
            if (a.X * b.Y - a.Y * b.X < 0)
                return -Math.Acos(cosineValue) * 180 / Math.PI;

            return Math.Acos(cosineValue) * 180 / Math.PI;
        }

        public static Vector RotateVector(this Vector v, double angle)
        {
            // A zero angle or zero-length vector is returned as is, which also keeps
            // AngleFromVector from dividing by a zero length.
            if (angle == 0d || v.Length == 0)
                return v;

            // angleA is the vector's angle against (1,0) measured with Y pointing up, and y below
            // is negated to return to WPF's downward Y. Tracing v=(0,1) with angle 90: angleA is
            // -90 and the sum is 0, so x = cos 0 = 1 and y = -sin 0 = 0, giving (1,0).
            var angleA = v.AngleFromVector(new Vector(1, 0));

            var x = v.Length * Math.Cos((angleA + angle) * Math.PI / 180);
            var y = -v.Length * Math.Sin((angleA + angle) * Math.PI / 180);

            return new Vector(x, y);
        }

        public static Boolean IsHorizontal(this Vector vector, Int32 angleMax = 20, Double minVectorLength = 0)
        {
            // Vectors no longer than minVectorLength are never classified; with the default 0, a
            // zero vector is rejected.
            if (vector.Length <= minVectorLength)
                return false;

            // Atan2(X, Y), with the arguments swapped, measures from +Y towards +X. (0,1) gives 0,
            // (1,0) gives 90, (0,-1) gives 180 and (-1,0) gives -90, which +360 and % 360 turn
            // into 270. With the default angleMax of 20, horizontal means 70 to 110 or 250 to 290
            // after rounding to whole degrees.
            var degrees = (Math.Round(Math.Atan2(vector.X, vector.Y) * (180 / Math.PI)) + 360) % 360;
            if (degrees >= (90 - angleMax) && degrees <= (90 + angleMax))
                return true;
            if (degrees >= (270 - angleMax) && degrees <= (270 + angleMax))
                return true;
            return false;
        }

        public static Boolean IsVertical(this Vector vector, Int32 angleMax = 20, Double minVectorLength = 0)
        {
            if (vector.Length <= minVectorLength)
                return false;

            var degrees = (Math.Round(Math.Atan2(vector.X, vector.Y) * (180 / Math.PI)) + 360) % 360;
            if (degrees >= (180 - angleMax) && degrees <= (180 + angleMax))
                return true;
            // The band around 0 wraps past 360, so it is tested as at most angleMax or at least
            // 360 - angleMax.
            if (degrees <= angleMax || degrees >= (360 - angleMax))
                return true;
            return false;
        }

        public static Boolean IsDirectionRight(this Vector vector, Int32 angleMax = 20, Double minVectorLength = 0)
        {
            if (vector.Length <= minVectorLength)
                return false;

            var degrees = (Math.Round(Math.Atan2(vector.X, vector.Y) * (180 / Math.PI)) + 360) % 360;
            // Right is the band around 90, a movement towards positive X.
            if (degrees >= (90 - angleMax) && degrees <= (90 + angleMax))
                return true;
            return false;
        }

        public static Boolean IsDirectionLeft(this Vector vector, Int32 angleMax = 20, Double minVectorLength = 0)
        {
            if (vector.Length <= minVectorLength)
                return false;

            var degrees = (Math.Round(Math.Atan2(vector.X, vector.Y) * (180 / Math.PI)) + 360) % 360;
            // Left is the band around 270, a movement towards negative X.
            if (degrees >= (270 - angleMax) && degrees <= (270 + angleMax))
                return true;
            return false;
        }

        public static Boolean IsDirectionTop(this Vector vector, Int32 angleMax = 20, Double minVectorLength = 0)
        {
            if (vector.Length <= minVectorLength)
                return false;

            var degrees = (Math.Round(Math.Atan2(vector.X, vector.Y) * (180 / Math.PI)) + 360) % 360;
            // Top is the band around 180, a movement towards negative Y, since WPF's Y grows
            // downwards.
            if (degrees >= (180 - angleMax) && degrees <= (180 + angleMax))
                return true;
            return false;
        }

        public static Boolean IsDirectionBottom(this Vector vector, Int32 angleMax = 20, Double minVectorLength = 0)
        {
            if (vector.Length <= minVectorLength)
                return false;

            var degrees = (Math.Round(Math.Atan2(vector.X, vector.Y) * (180 / Math.PI)) + 360) % 360;
            // Bottom is the wrapping band around 0, a movement towards positive Y.
            if (degrees <= angleMax || degrees >= (360 - angleMax))
                return true;
            return false;
        }

        public static Double AbsoluteLimit(this Double value, Double maxLenght)
        {
            // The value is clamped into [-maxLenght, maxLenght]; with 5, the value 7 becomes 5 and
            // -7 becomes -5.
            return Math.Max(-maxLenght, Math.Min(maxLenght, value));
        }

        public static Boolean IsNullOrEmpty(this Size size)
        {
            // Size.Empty or any zero dimension counts as empty.
            if (size.IsEmpty || size.Width <= 0 || size.Height <= 0)
                return true;
            return false;
        }

        public static Boolean IsNullOrEmpty(this Rect rect)
        {
            return rect.IsEmpty || rect.Height <= 0 || rect.Width <= 0;
        }

        #region Rectangle distance

        /// <summary>
        /// Converts <see cref="RectangleGeometry.Rect"/> to points and transforms with <see cref="Geometry.Transform"/>.
        /// </summary>
        /// <param name="g1"></param>
        /// <returns></returns>
        public static Point[] GetTranformedPoints(this RectangleGeometry g1)
        {
            // The corners are listed in order around the rectangle, so each point and the next
            // form one edge, with the last wrapping to the first, after the geometry's transform
            // is applied.
            return new List<Point>
            {
                g1.Transform.Transform(g1.Rect.TopLeft),
                g1.Transform.Transform(g1.Rect.TopRight),
                g1.Transform.Transform(g1.Rect.BottomRight),
                g1.Transform.Transform(g1.Rect.BottomLeft)
            }.ToArray();
        }

        /// <summary>
        /// Returns points of shortest distance in two rectangles.
        /// </summary>
        /// <param name="g1"></param>
        /// <param name="g2"></param>
        /// <returns></returns>
        public static Point[] GetShortDistance(this RectangleGeometry g1, RectangleGeometry g2)
        {
            // Each of g1's four edges is tested against each of g2's, sixteen segment pairs. The
            // closest pair is returned as a point on g1 followed by a point on g2.
            var points1 = GetTranformedPoints(g1);
            var points2 = GetTranformedPoints(g2);

            // These hold the last index, 3, so each loop runs from 0 to 3 and index 3 pairs with
            // point 0 to close the outline.
            var num_pts1 = points1.Length - 1;
            var num_pts2 = points2.Length - 1;
            Point[] bestPts = null;
            var bestDistance = double.MaxValue;
            for (int i1 = 0; i1 <= num_pts1; i1++)
            {
                var p1 = points1[i1];
                var p2 = (i1 >= num_pts1) ? points1[0] : points1[i1 + 1];

                for (int i2 = 0; i2 <= num_pts2; i2++)
                {
                    var p3 = points2[i2];
                    var p4 = (i2 >= num_pts2) ? points2[0] : points2[i2 + 1];

                    Point close1 = default;
                    Point close2 = default;
                    var dist = FindDistanceBetweenSegments(p1, p2, p3, p4, ref close1, ref close2);
                    // The strict less-than keeps the first of equally close pairs, and an
                    // intersection gives 0, which no later pair can beat.
                    if (dist < bestDistance)
                    {
                        // See if this is the smallest so far.
                        bestPts = new Point[] { close1, close2 };
                        bestDistance = dist;
                    }
                }
            }

            // Return the best result we found.
            if (bestPts == null)
                bestPts = new Point[2];

            // Two default (0,0) points are returned when no pair came below double.MaxValue, for
            // example when every distance is NaN.
            return bestPts;
        }

        // Calculate the distance between
        // the segments p1 --> p2 and p3 --> p4.
        private static Double FindDistanceBetweenSegments(Point p1, Point p2, Point p3, Point p4, ref Point close1, ref Point close2)
        {
            // See if the segments intersect.
            bool lines_intersect = false, segments_intersect = false;
            var intersection = default(Point);
            FindIntersection(p1, p2, p3, p4, ref lines_intersect, ref segments_intersect, ref intersection, ref close1, ref close2);
            // Crossing segments return at once with distance 0 and both closest points at the
            // crossing.
            if (segments_intersect)
            {
                // They intersect.
                close1 = intersection;
                close2 = intersection;
                return 0;
            }

            // They don't intersect. Find the
            // distance between the closest
            // points on the segment's ends.
            Point close_pt = default;

            // For segments that do not cross, the closest approach always involves an endpoint of
            // one of them, so the minimum of the four endpoint-to-segment distances is the answer.
            // close1 stays on p1-p2 and close2 stays on p3-p4.
            var dist = double.MaxValue;

            var test = FindDistanceFromSegment(p1, p3, p4, ref close_pt);
            if (test < dist)
            {
                dist = test;
                close1 = p1;
                close2 = close_pt;
            }
            test = FindDistanceFromSegment(p2, p3, p4, ref close_pt);
            if (test < dist)
            {
                dist = test;
                close1 = p2;
                close2 = close_pt;
            }
            test = FindDistanceFromSegment(p3, p1, p2, ref close_pt);
            if (test < dist)
            {
                dist = test;
                close1 = close_pt;
                close2 = p3;
            }
            test = FindDistanceFromSegment(p4, p1, p2, ref close_pt);
            if (test < dist)
            {
                dist = test;
                close1 = close_pt;
                close2 = p4;
            }

            // Return the smallest distance found.
            return dist;
        }

        /// <summary>
        /// Finds the intersection of the lines p1 --> p2 and p3 --> p4 and the closest points on both segments.
        /// </summary>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <param name="p3"></param>
        /// <param name="p4"></param>
        /// <param name="lines_intersect"></param>
        /// <param name="segments_intersect"></param>
        /// <param name="intersection"></param>
        /// <param name="close_p1"></param>
        /// <param name="close_p2"></param>
        private static void FindIntersection(Point p1, Point p2, Point p3, Point p4, ref Boolean lines_intersect, ref Boolean segments_intersect, ref Point intersection, ref Point close_p1, ref Point close_p2)
        {
            // Get the segments' parameters.
            var dx12 = p2.X - p1.X;
            var dy12 = p2.Y - p1.Y;
            var dx34 = p4.X - p3.X;
            var dy34 = p4.Y - p3.Y;

            // Solve for t1 and t2
            var denominator = ((dy12 * dx34) - (dx12 * dy34));

            var t1 = 0.0d;
            try
            {
                // Worked example: p1(0,0), p2(2,0), p3(1,-1) and p4(1,1) give a denominator of -4,
                // t1 = -2/-4 = 0.5 and t2 = 2/4 = 0.5. The intersection is therefore (1,0), and
                // both parameters lie in [0,1], so the segments cross.
                t1 = ((p1.X - p3.X) * dy34 + (p3.Y - p1.Y) * dx34) / denominator;
            }
            catch
            {
                // The lines are parallel (or close enough to it).
                lines_intersect = false;
                segments_intersect = false;
                intersection = new Point(Double.NaN, Double.NaN);
                close_p1 = new Point(Double.NaN, Double.NaN);
                close_p2 = new Point(Double.NaN, Double.NaN);
                return;
            }
            lines_intersect = true;

            var t2 = ((p3.X - p1.X) * dy12 + (p1.Y - p3.Y) * dx12) / -denominator;

            // Find the point of intersection
            intersection = new Point(p1.X + dx12 * t1, p1.Y + dy12 * t1);

            // The segments intersect if t1 and t2 are between 0 and 1.
            segments_intersect = ((t1 >= 0) && (t1 <= 1) && (t2 >= 0) && (t2 <= 1));

            // Find the closest points

            if (t1 < 0)
                t1 = 0;
            else if (t1 > 1)
                t1 = 1;

            // Each parameter is clamped into [0,1] and evaluated on its own segment, so a t1 of
            // 1.5 becomes 1, which is p2.
            if (t2 < 0)
                t2 = 0;
            else if (t2 > 1)
                t2 = 1;

            close_p1 = new Point(p1.X + dx12 * t1, p1.Y + dy12 * t1);
            close_p2 = new Point(p3.X + dx34 * t2, p3.Y + dy34 * t2);
        }

        // Calculate the distance between
        // point pt and the segment p1 --> p2.
        private static Double FindDistanceFromSegment(Point pt, Point p1, Point p2, ref Point closest)
        {
            // pt is projected onto the line as t = ((pt-p1)·d)/|d|², and the nearer endpoint is
            // used when t leaves [0,1]. For example, pt(3,1), p1(0,0) and p2(2,0) give t = 6/4 =
            // 1.5, so the closest point is p2 and the distance is √2 ≈ 1.414.
            var dx = p2.X - p1.X;
            var dy = p2.Y - p1.Y;
            // A zero-length segment reduces to the distance to p1, which also keeps the projection
            // from dividing by zero.
            if ((dx == 0) && (dy == 0))
            {
                // It's a point not a line segment.
                closest = p1;
                dx = pt.X - p1.X;
                dy = pt.Y - p1.Y;
                return Math.Sqrt(dx * dx + dy * dy);
            }

            // Calculate the t that minimizes the distance.
            var t = ((pt.X - p1.X) * dx + (pt.Y - p1.Y) * dy) / (dx * dx + dy * dy);

            // See if this represents one of the segment's
            // end points or a point in the middle.
            if (t < 0)
            {
                closest = new Point(p1.X, p1.Y);
                dx = pt.X - p1.X;
                dy = pt.Y - p1.Y;
            }
            else if (t > 1)
            {
                closest = new Point(p2.X, p2.Y);
                dx = pt.X - p2.X;
                dy = pt.Y - p2.Y;
            }
            else
            {
                // Inside the segment, the closest point is the foot of the perpendicular from pt.
                closest = new Point(p1.X + t * dx, p1.Y + t * dy);
                dx = pt.X - closest.X;
                dy = pt.Y - closest.Y;
            }

            return Math.Sqrt(dx * dx + dy * dy);
        }

        #endregion

        /// <summary>
        /// Get the center point of a rectangle
        /// </summary>
        /// <param name="rect"></param>
        /// <returns></returns>
        public static Point Center(this Rect rect)
        {
            // An empty or degenerate rect gives (0,0) rather than a midpoint.
            if (rect.IsNullOrEmpty())
                return default;
            return new Point(rect.X + (rect.Width / 2), rect.Y + (rect.Height / 2));
        }

        public static Point Center(this Point[] points)
        {
            // The result is the plain average of the points; an empty array divides 0 by 0, so
            // both coordinates come out NaN.
            var x = points.Sum(p => p.X);
            var y = points.Sum(p => p.Y);
            return new Point(x / points.Length, y / points.Length);
        }

        public static Double GetDistance(this Point p1, Point p2)
        {
            return Math.Sqrt(Math.Pow(p1.X - p2.X, 2) + Math.Pow(p1.Y - p2.Y, 2));
        }

        #region Rotate Point

        /// <summary>
        /// Rotate a point around another with angle
        /// </summary>
        /// <param name="point">Point to rotate</param>
        /// <param name="centerPoint">Point around which to rotate</param>
        /// <param name="angleInDegrees">Angle in degrees (positive/negative)</param>
        /// <returns></returns>
        public static Point RotatePoint(this Point point, Point centerPoint, Double angleInDegrees)
        {
            // A positive angle turns clockwise on screen because Y grows downwards. For example,
            // (1,0) rotated by 90 about (0,0) becomes approximately (0,1); cos 90 is not exactly
            // zero in floating point.
            var angleInRadians = angleInDegrees * (Math.PI / 180);
            var cosTheta = Math.Cos(angleInRadians);
            var sinTheta = Math.Sin(angleInRadians);
            return new Point
            {
                X = cosTheta * (point.X - centerPoint.X) - sinTheta * (point.Y - centerPoint.Y) + centerPoint.X,
                Y = sinTheta * (point.X - centerPoint.X) + cosTheta * (point.Y - centerPoint.Y) + centerPoint.Y
            };
        }

        /// <summary>
        /// Calculate the angle from firstPoint to secondPoint
        /// </summary>
        /// <param name="firstPoint"></param>
        /// <param name="secondPoint"></param>
        /// <returns></returns>
        public static Double AngleFromPoint(this Point firstPoint, Point secondPoint)
        {
            // The direction is in degrees within (-180,180], rounded to two decimals; with Y
            // growing downwards, (0,0) to (0,1) gives 90.
            return Math.Round(Math.Atan2(secondPoint.Y - firstPoint.Y, secondPoint.X - firstPoint.X) * (180.0 / Math.PI), 2);
        }

        /// <summary>
        /// Get the Intersection point of two line segments and returns NULL if a intersection point do not exist
        /// </summary>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <param name="p3"></param>
        /// <param name="p4"></param>
        /// <returns></returns>
        public static Point? GetIntersectionPoint(this Point p1, Point p2, Point p3, Point p4)
        {
            Boolean lines_intersect = false;
            Boolean segments_intersect = false;
            var intersection = default(Point);
            var close_p1 = default(Point);
            var close_p2 = default(Point);
            FindIntersection(p1, p2, p3, p4, ref lines_intersect, ref segments_intersect, ref intersection,
                ref close_p1, ref close_p2);
            // Only segments that cross, endpoints included, return a point; lines that meet
            // outside either segment give null.
            if (segments_intersect)
            {
                return intersection;
            }
            return null;
        }

        #endregion

        /// <summary>
        /// Compare two rects and return true if there are equal or the difference between them is less than
        /// the number of decimals specified
        /// </summary>
        /// <param name="rect"></param>
        /// <param name="rect2"></param>
        /// <param name="decimals"></param>
        /// <returns></returns>
        public static Boolean IsEqual(this Rect rect, Rect rect2, Int32 decimals = 0)
        {
            // Each component is compared after rounding, and NaN on both sides counts as equal
            // because NaN never equals itself. X values of 1.04 and 0.96 with decimals 0 both
            // round to 1. Math.Round rounds halves to even, so 0.5 and 1.5 become 0 and 2.
            var left = Math.Round(rect.X, decimals) == Math.Round(rect2.X, decimals) || (Double.IsNaN(rect.X) && Double.IsNaN(rect2.X));
            var top = Math.Round(rect.Y, decimals) == Math.Round(rect2.Y, decimals) || (Double.IsNaN(rect.Y) && Double.IsNaN(rect2.Y));
            var width = Math.Round(rect.Width, decimals) == Math.Round(rect2.Width, decimals) || (Double.IsNaN(rect.Width) && Double.IsNaN(rect2.Width));
            var height = Math.Round(rect.Height, decimals) == Math.Round(rect2.Height, decimals) || (Double.IsNaN(rect.Height) && Double.IsNaN(rect2.Height));

            return left && top && width && height;
        }
    }
}
