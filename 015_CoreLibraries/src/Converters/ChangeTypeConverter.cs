/*
 * Converts a bound value to the binding's target type through Converter.ChangeType.
 */
using System;
using System.Windows.Data;

using CoreLibraries.Common;

namespace CoreLibraries.Converters
{
    public class ChangeTypeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return CoreLibraries.Common.Converter.ChangeType(value, targetType, null);
        }

        /// <summary>
        /// The reverse direction makes the same call, converting to the type the source expects.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return CoreLibraries.Common.Converter.ChangeType(value, targetType, null);
        }
    }
}
