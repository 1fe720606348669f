using F40Shared;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace F40Demo.Converters;

/// <summary>
/// Maps a LogType enum to the appropriate dynamic resource Brush.
/// </summary>
[ValueConversion(typeof(LogType), typeof(Brush))]
public class LogTypeToColorConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A null or non-LogType value gets the primary text brush, or gray when the theme lacks
        // it.
        if (value is not LogType logType)
            return Application.Current.TryFindResource("TxtPrimaryBrush") ?? Brushes.Gray;

        // Look for a theme-injected brush first
        if (Application.Current.TryFindResource($"Log{logType}Brush") is Brush themed)
            return themed;

        // Fallback to hardcoded colors
        return logType switch
        {
            LogType.Message => new SolidColorBrush(Color.FromRgb(0x79, 0xC0, 0xFF)),  // calm blue
            LogType.Callback => new SolidColorBrush(Color.FromRgb(0xD2, 0x99, 0x22)),  // orange
            LogType.Error => new SolidColorBrush(Color.FromRgb(0xF8, 0x51, 0x49)),  // red
            LogType.Info => new SolidColorBrush(Color.FromRgb(0xC9, 0xD1, 0xD9)),  // light gray
            _ => new SolidColorBrush(Color.FromRgb(0xC9, 0xD1, 0xD9)),
        };
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotImplementedException();
}


/// <summary>
/// Converts a bool to Visibility.
/// When parameter is "Invert", the mapping is reversed (true → Collapsed).
/// </summary>
[ValueConversion(typeof(object), typeof(Visibility))]
public class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A non-bool value counts as true when non-null, so an object binding shows the element
        // whenever it is set.
        var boolVal = value is bool b ? b : value != null;
        // Exact, case-sensitive match; "invert" is not recognised.
        if (parameter?.ToString() == "Invert")
            boolVal = !boolVal;
        return boolVal ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
