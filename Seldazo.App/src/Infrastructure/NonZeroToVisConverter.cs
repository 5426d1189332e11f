/*
 * Shows an element only for a non-zero decimal or int. Null, zero and other types such as double
 * or long give Collapsed, and conversion back is ignored.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Seldazo.App.Infrastructure;

/// <summary>Visible only for a non-zero decimal or int; collapsed otherwise.</summary>
public sealed class NonZeroToVisConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is decimal d && d != 0m || value is int i && i != 0 ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
