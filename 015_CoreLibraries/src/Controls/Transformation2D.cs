using System;
using System.Windows.Media;

namespace CoreLibraries.Controls
{
    /// <summary>
    /// A 2D transform split into translation, scale and rotation (degrees); it converts to and
    /// from a Matrix (scale, then rotation, then translation) and compares by value.
    /// </summary>
    public class Transformation2D
    {
        public double X { get; set; }

        public double Y { get; set; }

        public double ScaleX { get; set; } = 1;

        public double ScaleY { get; set; } = 1;

        public double Rotation { get; set; }

        public static explicit operator Transformation2D(Matrix matrix)
        {
            double scaleX = Math.Sqrt(matrix.M11 * matrix.M11 + matrix.M12 * matrix.M12);
            double scaleY = Math.Sqrt(matrix.M21 * matrix.M21 + matrix.M22 * matrix.M22);
            if (matrix.Determinant < 0)
            {
                scaleY = -scaleY;
            }
            return new Transformation2D
            {
                X = matrix.OffsetX,
                Y = matrix.OffsetY,
                ScaleX = scaleX,
                ScaleY = scaleY,
                Rotation = Math.Atan2(matrix.M12, matrix.M11) * 180 / Math.PI
            };
        }

        public static implicit operator Matrix(Transformation2D transformation)
        {
            var matrix = Matrix.Identity;
            matrix.Scale(transformation.ScaleX, transformation.ScaleY);
            matrix.Rotate(transformation.Rotation);
            matrix.Translate(transformation.X, transformation.Y);
            return matrix;
        }

        public override bool Equals(object obj)
        {
            return obj is Transformation2D other && X == other.X && Y == other.Y && ScaleX == other.ScaleX && ScaleY == other.ScaleY && Rotation == other.Rotation;
        }

        public override int GetHashCode()
        {
            return X.GetHashCode() ^ Y.GetHashCode() ^ ScaleX.GetHashCode() ^ ScaleY.GetHashCode() ^ Rotation.GetHashCode();
        }
    }
}
