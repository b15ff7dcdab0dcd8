using System.Globalization;
using System.Windows.Data;

namespace Rennetor.Controls.Converters;

internal static class GlowNormalize
{
    /// <summary>
    /// Maps numbers into [0, 1]. Tolerates mixed max (0–1 vs 0–100).
    /// </summary>
    public static double ToUnit(object? value)
    {
        // A double is taken as already being 0–1, and an int as a percentage, so 0.6 and 60 both
        // give 0.6. Any other type, including null, gives the midpoint 0.5.
        return value switch
        {
            double d => Math.Clamp(d, 0, 1),
            int i => Math.Clamp(i / 100.0, 0, 1),
            _ => 0.5
        };
    }
}

/// <summary>
/// Maps a blur value (0.0–1.0) to DropShadowEffect BlurRadius (8–36).
/// </summary>
public class GlowBlurConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => 8.0 + 28.0 * GlowNormalize.ToUnit(value);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Maps an intensity value (0.0–1.0) to DropShadowEffect Opacity (0.35–0.8).
/// </summary>
public class GlowOpacityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => Math.Clamp(0.35 + 0.45 * GlowNormalize.ToUnit(value), 0.0, 1.0);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
