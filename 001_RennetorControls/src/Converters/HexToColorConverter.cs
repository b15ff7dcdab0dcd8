/*
 * Turns hex color strings such as "#FF7A00" into WPF brushes or colors for data binding. Both
 * converters parse through ColorConverter and return a transparent result for null, blank or
 * unparseable input. The brush converter also caches frozen brushes per input string.
 */
using System.Windows.Data;
using System.Windows.Media;

namespace Rennetor.Controls.Converters;

/// <summary>
/// Converts a hex color string (e.g. "#FF7A00") to a SolidColorBrush.
/// </summary>
public class HexToBrushConverter : IValueConverter
{
    /// <summary>
    /// Keyed by the exact input string, so "#ff7a00" and "#FF7A00" get separate entries. Only
    /// successful parses are stored.
    /// </summary>
    private static readonly Dictionary<string, SolidColorBrush> _cache = new();

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is string hex && !string.IsNullOrWhiteSpace(hex))
        {
            if (_cache.TryGetValue(hex, out var cached)) return cached;
            try
            {
                var color = (Color)ColorConverter.ConvertFromString(hex);
                var brush = new SolidColorBrush(color);
                // Freezing makes the shared cached brush read-only, so one instance can be handed
                // to any number of bindings.
                brush.Freeze();
                _cache[hex] = brush;
                return brush;
            }
            catch { }
        }
        // Reached for non-string or blank values and for strings that ColorConverter rejects.
        // Because those are never cached, they are parsed again on each call.
        return Brushes.Transparent;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Converts a hex color string (e.g. "#7C5CFF") to a Color value.
/// </summary>
public class HexToColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is string hex && !string.IsNullOrWhiteSpace(hex))
        {
            try
            {
                // No cache here, since Color is a value type and each call parses the string
                // afresh.
                return (Color)ColorConverter.ConvertFromString(hex);
            }
            catch { }
        }
        return Colors.Transparent;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
