/*
 * Provides two WPF value converters that turn binding values into Visibility. Values that are not
 * true, or are null, collapse the element.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DalreRo;

/// <summary>Maps a bool to Visible/Collapsed for list-empty states.</summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => (value is bool b && b) ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is Visibility v && v == Visibility.Visible;
}

/// <summary>Maps null to Collapsed, non-null to Visible.</summary>
public sealed class NotNullToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value != null ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
