using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using System.Windows.Controls;

using CoreLibraries.Common;
using System.Windows;

namespace CoreLibraries.Converters
{
    /// <summary>
    /// Resolves a ControlTemplate resource whose key is the bound value's string form, looked up
    /// from one of the application's open windows.
    /// </summary>
    public class ControlTemplateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var str = Converter.ToString(value, null);
            if (string.IsNullOrEmpty(str)) { return null; }

            // OrderByDescending on IsActive puts true before false, so the active window is taken
            // first whenever one exists; another open window is picked only when none is active.
            var currWindow = Application.Current.Windows.OfType<Window>().OrderByDescending(w => w.IsActive).FirstOrDefault();
            return currWindow?.TryFindResource(str) as ControlTemplate;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
