/*
 * Loads a bitmap from the URI in the bound value. When that URI is missing or fails to load, it
 * falls back to the URI given as the parameter.
 */
using CoreLibraries.Common;
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace CoreLibraries.Converters
{
    public class UriToImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null value returns null at once, without trying the fallback.
            if (value == null) { return null; }
            var fallback = Converter.ToUri(parameter, null);
            var uri = Converter.ToUri(value, null);

            BitmapImage image = null;
            if(uri != null)
            {
                // Load errors are swallowed so a bad URI leaves image null and lets the fallback
                // run. If both fail, null is returned.
                try { image = ImageUtils.GetBitmapImageFromUri(uri); }
                catch(Exception) { }
            }

            if(image == null && fallback != null)
            {
                try { image = ImageUtils.GetBitmapImageFromUri(fallback); }
                catch { }
            }

            return image;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException("Two way conversion is not supported.");
        }
    }
}
