/*
 * Maps a bound bool to visibility the inverse way: true collapses the element and false shows it.
 * A non-bool value, including null, shows it.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DalsaVio.Launcher.Converters;

public class InverseBoolToVisConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool boolValue)
        {
            return boolValue ? Visibility.Collapsed : Visibility.Visible;
        }
        return Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is Visibility visibility)
        {
            // Both Hidden and Collapsed convert back to true, so a Hidden state reads back the
            // same as Collapsed.
            return visibility != Visibility.Visible;
        }
        return false;
    }
}
