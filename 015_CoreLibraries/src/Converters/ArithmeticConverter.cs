/*
 * Evaluates an arithmetic expression given as the binding parameter, after putting each bound
 * value in place of its {i} placeholder. Convert fills in the placeholders and splits the text on
 * operator and parenthesis characters to list every operand. EvaluateMathString then walks the
 * same text token by token and folds each right operand into the left one until one number
 * remains. The expression and the operand list are passed by ref, so each step consumes both
 * together.
 */
using CoreLibraries.Common;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace CoreLibraries.Converters
{
    public class ArithmeticConverter : IValueConverter, IMultiValueConverter
    {
        private static readonly char[] _allOperators = new char[] { '+', '-', '*', '/', '%', '(', ')' };
        private static readonly List<string> _grouping = new List<string> { "(", ")" };
        private static readonly List<string> _operators = new List<string> { "+", "-", "*", "/", "%" };

        /// <summary>
        /// A single bound value becomes placeholder {0}.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return this.Convert(new object[] { value }, targetType, parameter, culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var mathEquation = Converter.ToString(parameter, null);
            mathEquation = mathEquation?.Replace(" ", "");

            // With no expression, the first value is only converted to the target type.
            if (Converter.IsNullOrEmpty(mathEquation)) { return Converter.ChangeType(values.FirstOrDefault(), targetType, null); }

            for(int i = 0; i < values.Length; i++)
            {
                // Values are written with en-GB so the decimal point is '.', the same culture used
                // to parse the operands back below.
                var currValue = Converter.ToDouble(values[i], 0, "en-GB").ToString(CultureInfo.CreateSpecificCulture("en-GB"));
                mathEquation = mathEquation.Replace("{" + i + "}", currValue);
            }

            var numbers = new List<double>();
            // Operands are listed in the order they appear, so "3*2+1" gives [3, 2, 1]. Empty
            // pieces between adjacent operator characters are skipped.
            foreach(var val in mathEquation.Split(_allOperators))
            {
                if (string.IsNullOrEmpty(val)) { continue; }
                numbers.Add(Converter.ToDouble(val, 0, "en-GB"));
            }

            this.EvaluateMathString(ref mathEquation, ref numbers, 0);

            return Converter.ChangeType(numbers[0], targetType, null);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Applies operators strictly left to right with no precedence, so "2+3*4" yields 20. index
        /// is the slot that accumulates the current group. A bracketed right operand is evaluated
        /// into index + 1 and then merged like a plain number.
        /// </summary>
        private void EvaluateMathString(ref string mathEquation, ref List<double> numbers, int index)
        {
            var currToken = GetNextNumericalToken(mathEquation);

            while (currToken != string.Empty)
            {
                // Each token is cut from the front before it is handled, so the string shrinks
                // until no token is left.
                mathEquation = mathEquation.Remove(0, currToken.Length);

                if (_grouping.Contains(currToken))
                {
                    switch (currToken)
                    {
                        case "(":
                            EvaluateMathString(ref mathEquation, ref numbers, index);
                            break;

                        case ")":
                            return;
                    }
                }

                if (_operators.Contains(currToken))
                {
                    var nextToken = GetNextNumericalToken(mathEquation);
                    if (nextToken == "(")
                    {
                        mathEquation = mathEquation.Remove(0, nextToken.Length);
                        this.EvaluateMathString(ref mathEquation, ref numbers, index + 1);
                    }

                    // A missing right operand, meaning more operators than numbers, raises
                    // FormatException.
                    if(numbers.Count <= index + 1) { throw new FormatException("Next token is not the expected number"); }

                    // The text after the operator must equal the next listed operand, which keeps
                    // the string and the list aligned. After a nested group the token is "(", so
                    // the check is skipped.
                    if (Converter.ToDouble(nextToken, 0, "en-GB") == numbers[index + 1] || nextToken == "(")
                    {
                        switch (currToken)
                        {
                            case "+":
                                numbers[index] += numbers[index + 1];
                                break;

                            case "-":
                                numbers[index] -= numbers[index + 1];
                                break;

                            case "*":
                                numbers[index] *= numbers[index + 1];
                                break;

                            case "/":
                                numbers[index] /= numbers[index + 1];
                                break;

                            case "%":
                                numbers[index] %= numbers[index + 1];
                                break;
                        }

                        // Removing the used operand moves the next one into index + 1. For
                        // "3*2+1", [3, 2, 1] becomes [6, 1] and then [7].
                        numbers.RemoveAt(index + 1);
                    }
                    else
                    {
                        throw new FormatException("Next token is not the expected number");
                    }
                }
                currToken = GetNextNumericalToken(mathEquation);
            }
        }

        /// <summary>
        /// Returns the characters before the next operator, or the operator itself when it comes
        /// first: "12+3" gives "12" and "+3" gives "+".
        /// </summary>
        private string GetNextNumericalToken(string mathEquation)
        {
            if (string.IsNullOrEmpty(mathEquation)) { return string.Empty; }

            var token = "";
            foreach(var c in mathEquation)
            {
                if (_allOperators.Contains(c))
                {
                    return (token != "") ? token : c.ToString();
                }
                token += c.ToString();
            }
            return token;
        }
    }
}
