/*
 * Shows the bound element only while the value is null and collapses it otherwise. ConvertBack
 * throws NotSupportedException, so only one-way bindings work.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DalsaVio.Launcher.Converters;

public class InverseNullToVisConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value == null ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
