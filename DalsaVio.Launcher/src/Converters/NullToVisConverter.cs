/*
 * Shows the element while the bound value is non-null and collapses it on null. ConvertBack throws
 * NotSupportedException, so only one-way bindings work.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DalsaVio.Launcher.Converters;

public class NullToVisConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value != null ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
