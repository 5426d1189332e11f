/*
 * Converts a bound hex string into a solid brush for one-way bindings. A null or non-string value
 * falls back to the same default hex that ColorPalette starts with, and text that fails to parse
 * gives slate gray.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Seldazo.App.Infrastructure;

/// <summary>Converts a "#RRGGBB" hex string into a SolidColorBrush.</summary>
public sealed class HexToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        try
        {
            var c = (Color)ColorConverter.ConvertFromString(value as string ?? "#0F8A7E");
            return new SolidColorBrush(c);
        }
        catch
        {
            return Brushes.SlateGray;
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
