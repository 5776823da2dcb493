/*
 * Turns a numeric comparison into Visibility: Visible when it holds, Collapsed otherwise. The
 * single-value form reads both the operator and the right operand from the parameter text. It then
 * forwards to the two-value form, which converts both sides to double and compares them.
 */
using System;
using System.Windows.Data;
using System.Windows;
using System.Text.RegularExpressions;

using CoreLibraries.Common;

namespace CoreLibraries.Converters
{
    public class CompareToVisibilityConverter : IValueConverter, IMultiValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A parameter such as ">= 10" yields the operator ">=" and the operand 10, which is
            // parsed with en-US so '.' is the decimal point.
            var match = Regex.Match(Converter.ToString(parameter, null), @"([><=]+)\s*(.+)");
            var otherValue = Converter.ToDouble(match.Groups[2].Value, 0, "en-US");
            var paramValue = match.Groups[1].Value;
            return this.Convert(new object[] { value, otherValue }, targetType, paramValue, culture);
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Anything other than exactly two values collapses.
            if (values == null || values.Length !=  2) { return Visibility.Collapsed; }
            var param = Converter.ToString(parameter, null).Trim();
            var a = Converter.ToDouble(values[0], 0, null);
            var b = Converter.ToDouble(values[1], 0, null);

            if (param == ">=") { return (a >= b ? Visibility.Visible : Visibility.Collapsed); }
            if (param == "<=") { return (a <= b ? Visibility.Visible : Visibility.Collapsed); }
            if (param == "<") { return (a < b ? Visibility.Visible : Visibility.Collapsed); }
            if (param == ">") { return (a > b ? Visibility.Visible : Visibility.Collapsed); }
            // Any operator text not matched above, such as "=" or "==", tests for equality.
            return (a == b ? Visibility.Visible : Visibility.Collapsed);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
