using System.Windows;
using System.Windows.Media;

namespace Rennetor.Client.Services;

/// <summary>
/// Puts the theme's accent colours into the application resources as "Accent1" and "Accent2"
/// brushes, where Brushes2 and DynamicResource lookups find them. An empty colour leaves its brush
/// as it was; a malformed one throws (the caller swallows it).
/// </summary>
public static class ThemeEngine
{
    public static void Apply(string? accent, string? accent2)
    {
        var resources = Application.Current?.Resources;
        if (resources == null) return;
        if (!string.IsNullOrEmpty(accent))
            resources["Accent1"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(accent));
        if (!string.IsNullOrEmpty(accent2))
            resources["Accent2"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(accent2));
    }
}
