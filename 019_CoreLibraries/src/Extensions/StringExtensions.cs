using System;

namespace CoreLibraries.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// A new Guid as 22 URL-safe characters (Base64 without padding).
        /// </summary>
        public static string GetShortGuid()
        {
            return Convert.ToBase64String(Guid.NewGuid().ToByteArray()).Replace('/', '_').Replace('+', '-').Substring(0, 22);
        }

        /// <summary>
        /// The part of the text before the last occurrence of the separator, with the separator
        /// when includeSeparator is true; the whole text when the separator is not found.
        /// </summary>
        public static string LeftToLast(this string text, string separator, bool includeSeparator)
        {
            var index = text.LastIndexOf(separator, StringComparison.Ordinal);
            if (index < 0)
            {
                return text;
            }
            return text.Substring(0, includeSeparator ? index + separator.Length : index);
        }
    }
}
