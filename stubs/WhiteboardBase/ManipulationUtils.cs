// Stand-in for the whiteboard host SDK: the host's touch manipulation of elements (plain: options and data are kept on the element).
using System;
using System.Windows;
using System.Windows.Media;

namespace WhiteboardBase
{
    public static class ManipulationUtils
    {
        public static readonly DependencyProperty IsInManipulationPropertyKey =
            DependencyProperty.RegisterAttached("IsInManipulation", typeof(bool), typeof(ManipulationUtils), new PropertyMetadata(false));

        private static readonly DependencyProperty OptionsProperty =
            DependencyProperty.RegisterAttached("Options", typeof(ManipulationOptions), typeof(ManipulationUtils));

        private static readonly DependencyProperty DataProperty =
            DependencyProperty.RegisterAttached("Data", typeof(Transformation2D), typeof(ManipulationUtils));

        public static void NormalizeMatrixTransform(UIElement element)
        {
            if (!(element.RenderTransform is MatrixTransform))
            {
                element.RenderTransform = new MatrixTransform(element.RenderTransform.Value);
            }
        }

        public static void SetManipulationOptions(UIElement element, ManipulationOptions options) => element.SetValue(OptionsProperty, options);

        public static void SetManipulationData(UIElement element, Transformation2D data) => element.SetValue(DataProperty, data);

        public static Transformation2D Decompose2D(this Matrix matrix)
        {
            return new Transformation2D
            {
                TranslateX = matrix.OffsetX,
                TranslateY = matrix.OffsetY,
                ScaleX = Math.Sqrt(matrix.M11 * matrix.M11 + matrix.M12 * matrix.M12),
                ScaleY = Math.Sqrt(matrix.M21 * matrix.M21 + matrix.M22 * matrix.M22),
                Rotation = Math.Atan2(matrix.M12, matrix.M11) * 180 / Math.PI
            };
        }
    }
}
