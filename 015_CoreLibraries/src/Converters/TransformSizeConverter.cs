/*
 * Fits a desired size into a container size through ImageUtils.TransformSize. The single-value
 * form takes the desired size from the value and the container from the parameter. The multi-value
 * form takes them from the first two values.
 */
using System;
using System.Windows.Data;
using System.Windows;

using CoreLibraries.Common;

namespace CoreLibraries.Converters
{
    public class TransformSizeConverter : IValueConverter, IMultiValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Each read passes an empty Size (0 by 0) to Converter.ToSize along with the input.
            var desiredSize = Converter.ToSize(value, new Size());
            var containerSize = Converter.ToSize(parameter, new Size());
            return ImageUtils.TransformSize(desiredSize, containerSize);
        }

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Fewer than two values yields null instead of a size, and values after the second are
            // ignored.
            if (values == null || values.Length < 2) { return null; }

            var desiredSize = Converter.ToSize(values[0], new Size());
            var containerSize = Converter.ToSize(values[1], new Size());
            return ImageUtils.TransformSize(desiredSize, containerSize);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
