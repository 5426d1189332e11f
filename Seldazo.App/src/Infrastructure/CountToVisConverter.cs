using System;
using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Seldazo.App.Infrastructure;

/// <summary>Visibility from a count or a collection: collapsed when the count is zero/empty; "inverse" flips it.</summary>
public sealed class CountToVisConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only an int or an ICollection counts; any other value, null included, counts as empty.
        bool any = value switch { int i => i > 0, ICollection c => c.Count > 0, _ => false };
        // Parameter "inverse" flips the result, so empty becomes visible.
        if (parameter as string == "inverse") any = !any;
        return any ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
