using System;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace CoreLibraries.Common
{
    /// <summary>
    /// Lenient conversions of loosely typed values (binding values, converter parameters, settings).
    /// Every To* method returns its default value instead of throwing when the value cannot be
    /// converted.
    /// </summary>
    public static class Converter
    {
        /// <summary>
        /// Converts a value to the type: null gives the type's default, enums are parsed by name
        /// (case-insensitive) or number, nullable types convert to their underlying type, and
        /// anything else goes through IConvertible or the type's TypeConverter. A value that cannot
        /// be converted gives the type's default.
        /// </summary>
        public static object ChangeType(object value, Type type, string culture = null)
        {
            if (type == null || type == typeof(object)) return value;
            if (value == null) return GetDefault(type);
            if (type.IsInstanceOfType(value)) return value;

            var targetType = Nullable.GetUnderlyingType(type) ?? type;
            var cultureInfo = GetCulture(culture);
            try
            {
                if (targetType.IsEnum)
                {
                    if (value is string name) return Enum.Parse(targetType, name.Trim(), true);
                    return Enum.ToObject(targetType, System.Convert.ChangeType(value, Enum.GetUnderlyingType(targetType), cultureInfo));
                }
                if (targetType == typeof(string)) return System.Convert.ToString(value, cultureInfo);
                if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(targetType))
                {
                    if (value is string text && string.IsNullOrWhiteSpace(text)) return GetDefault(type);
                    return System.Convert.ChangeType(value, targetType, cultureInfo);
                }
                var typeConverter = TypeDescriptor.GetConverter(targetType);
                if (typeConverter.CanConvertFrom(value.GetType())) return typeConverter.ConvertFrom(null, cultureInfo, value);
            }
            catch (Exception)
            {
            }
            return GetDefault(type);
        }

        /// <summary>
        /// default(T) of a runtime type: null for reference types.
        /// </summary>
        public static object GetDefault(Type type)
        {
            return type != null && type.IsValueType ? Activator.CreateInstance(type) : null;
        }

        /// <summary>
        /// True for null, an empty string and an empty collection.
        /// </summary>
        public static bool IsNullOrEmpty(object value)
        {
            if (value == null) return true;
            if (value is string text) return text.Length == 0;
            if (value is IEnumerable items) return !items.Cast<object>().Any();
            return false;
        }

        /// <summary>
        /// As IsNullOrEmpty, and also true for a value equal to its type's default (0, false,
        /// Guid.Empty ...).
        /// </summary>
        public static bool IsNullOrEmptyOrDefault(object value)
        {
            return IsNullOrEmpty(value) || value.Equals(GetDefault(value.GetType()));
        }

        /// <summary>
        /// Booleans as they are, strings "true"/"false" (any case) or numbers, numbers as non-zero.
        /// </summary>
        public static bool ToBoolean(object value, bool defaultValue = false)
        {
            if (value is bool result) return result;
            if (value is string text)
            {
                if (bool.TryParse(text.Trim(), out result)) return result;
                if (double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out double number)) return number != 0;
                return defaultValue;
            }
            if (value is IConvertible)
            {
                try
                {
                    return System.Convert.ToDouble(value, CultureInfo.InvariantCulture) != 0;
                }
                catch (Exception)
                {
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// Numbers as doubles; strings are parsed in the named culture (current culture when none).
        /// </summary>
        public static double ToDouble(object value, double defaultValue = 0, string culture = null)
        {
            if (value is double result) return result;
            if (value is string text)
            {
                return double.TryParse(text, NumberStyles.Any, GetCulture(culture), out result) ? result : defaultValue;
            }
            if (value is IConvertible)
            {
                try
                {
                    return System.Convert.ToDouble(value, GetCulture(culture));
                }
                catch (Exception)
                {
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// Enum values as they are, names (case-insensitive) and numbers of a defined member.
        /// </summary>
        public static T ToEnum<T>(object value, T defaultValue = default) where T : struct
        {
            if (value is T result) return result;
            if (value is string text)
            {
                return Enum.TryParse(text.Trim(), true, out result) && Enum.IsDefined(typeof(T), result) ? result : defaultValue;
            }
            if (value != null && (value is Enum || value is IConvertible))
            {
                try
                {
                    var number = System.Convert.ChangeType(value, Enum.GetUnderlyingType(typeof(T)), CultureInfo.InvariantCulture);
                    if (Enum.IsDefined(typeof(T), number)) return (T)Enum.ToObject(typeof(T), number);
                }
                catch (Exception)
                {
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// Sizes as they are; strings as "Width=100; Height=200" (any case, ',' or ';' between the
        /// pairs, a missing dimension is 0) or in Size's own form "100,200".
        /// </summary>
        public static Size ToSize(object value, Size defaultValue)
        {
            if (value is Size result) return result;
            if (!(value is string text) || string.IsNullOrWhiteSpace(text)) return defaultValue;
            try
            {
                if (text.Contains("="))
                {
                    result = new Size();
                    foreach (var pair in text.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var parts = pair.Split('=');
                        if (parts.Length != 2) return defaultValue;
                        var number = double.Parse(parts[1].Trim(), CultureInfo.InvariantCulture);
                        switch (parts[0].Trim().ToLowerInvariant())
                        {
                            case "width": result.Width = number; break;
                            case "height": result.Height = number; break;
                            default: return defaultValue;
                        }
                    }
                    return result;
                }
                return Size.Parse(text);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public static Size ToSize(object value)
        {
            return ToSize(value, Size.Empty);
        }

        public static string ToString(object value, string defaultValue = "")
        {
            return value == null ? defaultValue : System.Convert.ToString(value, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Uris as they are, strings as absolute or relative Uris.
        /// </summary>
        public static Uri ToUri(object value, Uri defaultValue = null)
        {
            if (value is Uri result) return result;
            if (value is string text && !string.IsNullOrWhiteSpace(text) && Uri.TryCreate(text.Trim(), UriKind.RelativeOrAbsolute, out result)) return result;
            return defaultValue;
        }

        private static CultureInfo GetCulture(string culture)
        {
            return string.IsNullOrEmpty(culture) ? CultureInfo.CurrentCulture : CultureInfo.GetCultureInfo(culture);
        }
    }
}
