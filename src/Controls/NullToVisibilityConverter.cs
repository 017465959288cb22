/*
 * Turns a bound value into Collapsed when it is null and Visible otherwise.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace EternityLauncher.Controls;

public sealed class NullToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value == null ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// One-way only, so two-way bindings through this converter throw.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
