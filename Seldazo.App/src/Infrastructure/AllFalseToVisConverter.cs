/*
 * Turns a multi-binding into Visibility. It is Visible only when each value is false, zero, null
 * or unset, and ConvertBack throws, so the bindings must be one-way.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace Seldazo.App.Infrastructure;

/// <summary>Shows content only when every bound value is false, zero, null or unset.</summary>
public sealed class AllFalseToVisConverter : IMultiValueConverter
{
    /// <summary>
    /// Any other type, such as a string or a decimal, counts as set and collapses the element. An
    /// empty values array gives Visible.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) =>
        values.All(v => v is bool b ? !b : (v is int i ? i == 0 : v is null || v == DependencyProperty.UnsetValue))
            ? Visibility.Visible : Visibility.Collapsed;

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
