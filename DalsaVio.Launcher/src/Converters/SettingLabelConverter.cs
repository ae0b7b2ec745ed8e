/*
 * Sends each of the four pack-setting enums to its matching SettingLabels.For overload. Any other
 * value falls back to its ToString text, and null becomes an empty string. ConvertBack throws, so
 * the binding must be one-way.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using DalsaVio.Core.Packs;

namespace DalsaVio.Launcher.Converters;

public class SettingLabelConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object parameter, CultureInfo culture) => value switch
    {
        AuraEffectType aura => SettingLabels.For(aura),
        CharacterAltitude altitude => SettingLabels.For(altitude),
        ClipMovement motion => SettingLabels.For(motion),
        MovementMode mode => SettingLabels.For(mode),
        _ => value?.ToString() ?? string.Empty
    };

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
