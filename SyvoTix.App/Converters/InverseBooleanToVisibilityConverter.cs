/*
 * Maps booleans to WPF visibility in reverse: only false shows the element, while true, null or
 * any other value collapses it.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SyvoTix.App.Converters;

public sealed class InverseBooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        => value is false ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Hidden or Collapsed gives true, and Visible or a non-Visibility value gives false.
    /// </summary>
    public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        => value is Visibility v && v != Visibility.Visible;
}
