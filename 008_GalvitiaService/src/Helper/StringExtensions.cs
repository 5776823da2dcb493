/*
 * String helpers for splitting text into typed arrays, picking a split delimiter by priority,
 * case-aware substring search and capitalising the first character. The priority overload only
 * chooses a delimiter and then hands off to the single-delimiter overload, which does all the
 * splitting and converting.
 */
using System;
using System.Collections.Generic;
using CoreLibraries.Common;

namespace Galvitia.Service.Helper
{
    public static class StringExtensions
    {
        /// <summary>
        /// Splits on the whole delimiter string and keeps empty pieces, so "a;;b" on ";" yields
        /// three pieces. An empty delimiter keeps the value as one piece. Any piece whose
        /// conversion throws is skipped, so the array can be shorter than the piece count. Null or
        /// empty input returns null.
        /// </summary>
        public static T[] SplitTo<T>(this string value, string delimiter, bool trim = false)
        {
            if (!string.IsNullOrEmpty(value))
            {
                var values = string.IsNullOrEmpty(delimiter) ? new[] { value } : value.Split(new[] { delimiter }, StringSplitOptions.None);
                var list = new List<T>();
                for (var i = 0; i <= values.Length - 1; i++)
                {
                    try
                    {
                        var item = values[i];
                        if (trim && !string.IsNullOrEmpty(item))
                        {
                            item = item.Trim();
                        }
                        list.Add((T)Converter.ChangeType(item, typeof(T), null));
                    }
                    catch(Exception e) { }
                }
                return list.ToArray();
            }
            return null;
        }

        /// <summary>
        /// Uses the first delimiter in the array that occurs in the value. With {";", ","} and
        /// "1,2;3" it splits on ";" into "1,2" and "3". If none occurs, or the search throws, the
        /// value is converted as a single piece.
        /// </summary>
        public static T[] SplitTo<T>(this string value, string[] priorityDelimiters, bool trim = false)
        {
            try
            {
                if (!string.IsNullOrEmpty(value))
                {
                    foreach (var d in priorityDelimiters)
                    {
                        if (value.Contains(d))
                        {
                            return SplitTo<T>(value, d, trim);
                        }
                    }
                }
            }
            catch (Exception e) { }

            return SplitTo<T>(value, "", trim);
        }

        public static bool Contains(this string source, string value, StringComparison compare)
        {
            return source.IndexOf(value, compare) >= 0;
        }

        public static string FirstLetterToUpperCase(this string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return s;
            }

            var chars = s.ToCharArray();
            // Only the first character changes; the rest of the string is kept as given.
            chars[0] = char.ToUpper(chars[0]);
            return new string(chars);
        }
    }
}
