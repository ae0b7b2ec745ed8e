/*
 * Decides whether to show an element from a bound value. The element is visible only when the
 * value counts as empty and collapsed otherwise.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DalsaVio.Launcher.Converters;

public class EmptyToVisConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return IsEmpty(value) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Only four cases count as empty: null, int 0, long 0 and a zero-length string. A
    /// whitespace-only string or a double 0.0 counts as non-empty.
    /// </summary>
    internal static bool IsEmpty(object? value) => value switch
    {
        null => true,
        int i => i == 0,
        long l => l == 0,
        string s => s.Length == 0,
        _ => false
    };

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
