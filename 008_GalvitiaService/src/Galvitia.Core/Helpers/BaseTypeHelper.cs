using System;

namespace Galvitia.Core.Helpers
{
    /// <summary>
    /// Conversions of plain values kept as text in the configuration.
    /// </summary>
    public static class BaseTypeHelper
    {
        /// <summary>
        /// The bytes as base64; empty for none.
        /// </summary>
        public static string ConvertToBase64(byte[] bytes)
        {
            return bytes == null ? string.Empty : Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// The bytes the base64 text holds; none for empty text.
        /// </summary>
        public static byte[] ConvertFromBase64(string value)
        {
            return string.IsNullOrEmpty(value) ? new byte[0] : Convert.FromBase64String(value);
        }
    }
}
