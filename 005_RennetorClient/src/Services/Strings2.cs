namespace Rennetor.Client.Services;

/// <summary>
/// A localised string from the application resources; the key itself when none is loaded.
/// </summary>
public static class Strings2
{
    public static string S(string key) => System.Windows.Application.Current?.Resources[key] as string ?? key;
}
