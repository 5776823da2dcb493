// Stand-in for the Artefact animation library: interpolation of eased values.
using System.Windows.Media;

namespace Artefact.Animation
{
    public static class EaseHelper
    {
        public static double EaseValue(double start, double end, double percent)
        {
            return start + (end - start) * percent;
        }

        public static Matrix EaseValue(Matrix start, Matrix end, double percent)
        {
            return new Matrix(
                EaseValue(start.M11, end.M11, percent), EaseValue(start.M12, end.M12, percent),
                EaseValue(start.M21, end.M21, percent), EaseValue(start.M22, end.M22, percent),
                EaseValue(start.OffsetX, end.OffsetX, percent), EaseValue(start.OffsetY, end.OffsetY, percent));
        }

        /// <summary>Eases doubles and matrices; any other value jumps to its end at the finish.</summary>
        public static object EaseValue(object start, object end, double percent)
        {
            if (start is double startValue && end is double endValue)
            {
                return EaseValue(startValue, endValue, percent);
            }
            if (start is Matrix startMatrix && end is Matrix endMatrix)
            {
                return EaseValue(startMatrix, endMatrix, percent);
            }
            return percent >= 1 ? end : start;
        }
    }
}
