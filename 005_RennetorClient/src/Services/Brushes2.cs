using System.Windows;
using System.Windows.Media;

namespace Rennetor.Client.Services;

/// <summary>
/// The code-only dialogs' palette: the application brush of that key (App.xaml; ThemeEngine
/// replaces the accent ones). White when no application resources are loaded.
/// </summary>
public static class Brushes2
{
    public static Brush B(string key) => Application.Current?.TryFindResource(key) as Brush ?? Brushes.White;
}
