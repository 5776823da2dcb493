// Stand-in for the whiteboard host SDK: a matrix split into translation, scale and rotation, which is
// CoreLibraries.Controls.Transformation2D's conversion from a Matrix.
using System.Windows.Media;
using CoreLibraries.Controls;

namespace WhiteboardBase
{
    public static class MatrixExtensions
    {
        public static Transformation2D Decompose2D(this Matrix matrix) => (Transformation2D)matrix;
    }
}
