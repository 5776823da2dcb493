/*
 * Resolves a resource key, taken from the bound value's text, to a DataTemplate found from the
 * active window, or from another open window when none is active. An empty key gives null.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using System.Windows.Controls;

using CoreLibraries.Common;
using System.Windows;

namespace CoreLibraries.Converters
{
    public class DataTemplateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var str = Converter.ToString(value, null);
            if (string.IsNullOrEmpty(str)) { return null; }
            // The active window sorts first, so it is chosen when one is open.
            Window currWindow = Application.Current.Windows.OfType<Window>().OrderByDescending(w => w.IsActive).FirstOrDefault();
            // TryFindResource returns null for an unknown key, and the as cast turns any resource
            // that is not a DataTemplate into null.
            return currWindow.TryFindResource(str) as DataTemplate;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
