/*
 * Negates a bound bool in both directions. Non-bool input falls back unevenly: Convert gives true,
 * while ConvertBack gives false.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DalsaVio.Launcher.Converters;

public class InverseBooleanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool boolValue)
            return !boolValue;
        return true;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool boolValue)
            return !boolValue;
        return false;
    }
}
