using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Rennetor.Admin.ViewModels;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;

namespace Rennetor.Admin;

public class BoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// ConvertBack returns true only for Visible, so Hidden maps back to false.
    /// </summary>
    public object Convert(object v, Type t, object p, CultureInfo c) => v is true ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => v is Visibility.Visible;
}

public class InverseBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object v, Type t, object p, CultureInfo c) => v is true ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => v is Visibility.Collapsed;
}

public class NullToCollapsedConverter : IValueConverter
{
    /// <summary>
    /// An object whose ToString is empty is treated like null and hidden.
    /// </summary>
    public object Convert(object v, Type t, object p, CultureInfo c) => v != null && !string.IsNullOrEmpty(v.ToString()) ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => v;
}

public class HourToPixelConverter : IValueConverter
{
    /// <summary>
    /// One hour is 40 pixels, the same scale as BookingWidthConverter. Example: hour 9 gives 360.
    /// </summary>
    public object Convert(object v, Type t, object p, CultureInfo c) => v is int h ? h * 40.0 : 0.0;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => v;
}

public class BookingWidthConverter : IValueConverter
{
    /// <summary>
    /// Width uses 40 px per hour, with a minimum of 4 px so short or reversed bookings stay
    /// visible. Example: 1.5 h gives 60.
    /// </summary>
    public object Convert(object v, Type t, object p, CultureInfo c) => v is Booking b ? Math.Max(4, (b.EndTime - b.StartTime).TotalHours * 40) : 40.0;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => v;
}

public class LogTypeColorConverter : IValueConverter
{
    // Кэш Frozen-кистей: конвертер вызывается для каждого лога в списке,
    // новые кисти на каждый вызов — лишний GC.
    private static readonly Dictionary<LogType, SolidColorBrush> _brushes = new()
    {
        [LogType.Login] = Frozen(0, 180, 80),
        [LogType.Session] = Frozen(0, 180, 220),
        [LogType.Member] = Frozen(90, 100, 200),
        [LogType.Device] = Frozen(180, 50, 180),
        [LogType.Error] = Frozen(200, 160, 0),
        [LogType.System] = Frozen(0, 140, 120)
    };
    private static readonly SolidColorBrush _default = Frozen(60, 70, 90);

    private static SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        var br = new SolidColorBrush(Color.FromRgb(r, g, b));
        br.Freeze();
        return br;
    }

    public object Convert(object v, Type t, object p, CultureInfo c)
        => v is LogType lt ? (_brushes.TryGetValue(lt, out var br) ? br : _default) : Brushes.Transparent;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => v;
}

public class EnumToStringConverter : IValueConverter
{
    // Возвращаем имя константы enum.
    public object Convert(object v, Type t, object p, CultureInfo c) => v?.ToString() ?? "";
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => Binding.DoNothing;
}

public class MoneyConverter : IValueConverter
{
    public object Convert(object v, Type t, object p, CultureInfo c)
    {
        // A double is converted to decimal, which throws for NaN, infinity or values out of range.
        // Types not listed become 0.
        decimal amount = v switch { decimal d => d, int i => i, double db => (decimal)db, _ => 0m };
        var formatted = MoneyFormatter.Format(amount, ComputerTileViewModel.CurrentCurrencyCode);
        // The converter parameter picks a suffix: "rate" adds "/h", "plus" adds a leading "+".
        return (p as string) switch
        {
            "rate" => formatted + "/h",
            "plus" => "+" + formatted,
            _ => formatted
        };
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => Binding.DoNothing;
}

public class DateConverter : IValueConverter
{
    public object Convert(object v, Type t, object p, CultureInfo c)
    {
        // With no parameter the "full" format is used.
        var fmt = p as string ?? "full";
        switch (v)
        {
            case DateTime dt: return CalendarHelper.Format(dt, fmt);
            // Строковые даты разбираем в формате round-trip; не разобралось — показываем как есть.
            case string s when !string.IsNullOrWhiteSpace(s):
                if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
                    return CalendarHelper.Format(parsed, fmt);
                return s;
            default: return "—";
        }
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => Binding.DoNothing;
}

public class HexColorToBrushConverter : IValueConverter
{
    // Кэш Frozen-кистей по hex-строке, чтобы не пересоздавать кисть на каждый вызов.
    private static readonly Dictionary<string, SolidColorBrush> _cache = new();

    public object Convert(object v, Type t, object p, CultureInfo c)
    {
        // A null value falls back to the default dark color.
        var hex = v?.ToString() ?? "#0F0E1A";
        if (_cache.TryGetValue(hex, out var cached)) return cached;
        try
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            _cache[hex] = brush;
            return brush;
        }
        catch { return Brushes.Transparent; }
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => v;
}
