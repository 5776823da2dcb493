using System.Drawing;

namespace Galvitia.Service.Helper
{
    // Use int instead of long
    public struct POINT
    {
        /// <summary>
        /// Specifies the x-coordinate of the point.
        /// </summary>
        public int X;

        /// <summary>
        /// Specifies the y-coordinate of the point.
        /// </summary>
        public int Y;

        /// <summary>
        /// Coordinates are int, matching System.Drawing.Point.
        /// </summary>
        public POINT(int x, int y)
        {
            X = x;
            Y = y;
        }

        public POINT(Point pt) : this(pt.X, pt.Y)
        {
        }

        /// <summary>
        /// Implicit conversions both ways let POINT and Point be swapped freely without narrowing.
        /// </summary>
        public static implicit operator Point(POINT p)
        {
            return new Point(p.X, p.Y);
        }

        public static implicit operator POINT(Point p)
        {
            return new POINT(p.X, p.Y);
        }
    }
}
