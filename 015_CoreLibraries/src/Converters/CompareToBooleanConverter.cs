using System;
using System.Windows.Data;
using System.Text.RegularExpressions;
using System.Windows;
using CoreLibraries.Common;

namespace CoreLibraries.Converters
{
    /// <summary>
    /// Compare a value with the converter parameter and return true or false
    /// <para>
    /// The optional ConverterParameter can be used to define the compare method 
    /// and the value to compare. 
    /// </para>
    /// <para>
    /// The method can be: Equal, less, greater, less or equal, greater or equal.
    /// eg: ( =, <, >, >=, <= )
    /// </para>
    /// </summary>
    public class CompareToBooleanConverter : IValueConverter, IMultiValueConverter
    {
        /// <summary>
        /// Compare a value with the converter parameter and return true or false
        /// <para>
        /// The optional ConverterParameter can be used to define the compare method 
        /// and the value to compare. 
        /// </para>
        /// <para>
        /// The method can be: Equal, less, greater, less or equal, greater or equal.
        /// eg: ( =, <, >, >=, <= )
        /// </para>
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public Object Convert(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
        {
            // The parameter takes the form "<op> <number>", for example ">= 2.5". The number is
            // parsed with en-US culture so that "." is always the decimal separator. Unparsable or
            // missing numbers become 0.
            var match = Regex.Match(Converter.ToString(parameter), @"([><=]+)\s*(.+)");
            var operand = Converter.ToDouble(match.Groups[2].Value, 0d, "en-US");
            var op = match.Groups[1].Value;

            // The single-value form reuses the multi-value comparison, passing the operator as its
            // parameter.
            return Convert(new[] { value, operand }, targetType, op, culture);
        }

        /// <summary>
        /// Two way conversion is not supported
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Compare a value with the converter parameter and return true or false
        /// <para>
        /// The optional ConverterParameter can be used to define the compare method 
        /// and the value to compare. 
        /// </para>
        /// <para>
        /// The method can be: Equal, less, greater, less or equal, greater or equal.
        /// eg: ( =, <, >, >=, <= )
        /// </para>
        /// </summary>
        /// <param name="values"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public Object Convert(Object[] values, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
        {
            if (values == null || values.Length != 2)
                return Visibility.Collapsed;

            var op = Converter.ToString(parameter).Trim();
            var number = Converter.ToDouble(values[0]);
            var operand = Converter.ToDouble(values[1]);

            if (op == ">=")
                return number >= operand;

            if (op == "<=")
                return number <= operand;

            if (op == "<")
                return number < operand;

            if (op == ">")
                return number > operand;

            // Any operator not listed, including "=" and an empty string, falls through to exact
            // equality.
            return number == operand;
        }

        public Object[] ConvertBack(Object value, Type[] targetTypes, Object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
