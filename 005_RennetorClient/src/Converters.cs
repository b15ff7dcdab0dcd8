/*
 * WPF binding converters that turn view-model values into visibility, flags, localized button
 * text, formatted dates, durations and executable icons. Each converter is stateless and works on
 * the single value, or value pair, that a binding passes in. Convert falls back to a fixed result
 * for inputs of an unexpected type instead of throwing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.CompilerServices;

namespace Rennetor.Client
{
    public class InverseBoolToVisConverter : IValueConverter
    {
        /// <summary>
        /// Only a boxed true collapses the element; false, null or any non-bool value leaves it
        /// visible.
        /// </summary>
        public object Convert(object v, Type t, object p, CultureInfo c)
            => v is bool && (bool)v ? Visibility.Collapsed : Visibility.Visible;
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => v;
    }

    public class InverseBoolConverter : IValueConverter
    {
        /// <summary>
        /// Null and non-bool inputs count as false, so they yield true.
        /// </summary>
        public object Convert(object v, Type t, object p, CultureInfo c)
            => !(v is bool && (bool)v);
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => v;
    }

    public class LoginBtnConverter : IValueConverter
    {
        public object Convert(object v, Type t, object p, CultureInfo c)
        {
            // Each resource lookup falls back to English text when the key is missing or its value
            // is not a string.
            if (v is bool logging && logging)
                return (Application.Current.Resources["Str.Login.Logging"] as string) ?? "Logging in...";
            return (Application.Current.Resources["Str.Login.Title"] as string) ?? "Login";
        }
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => v;
    }

    public class DateConverter : IValueConverter
    {
        public object Convert(object v, Type t, object p, CultureInfo c)
        {
            // The binding's ConverterParameter picks the format mode, and it defaults to "full".
            string mode = p as string ?? "full";
            switch (v)
            {
                case DateTime dt:
                    return Shared.Models.CalendarHelper.Format(dt, mode);

                case string s when !string.IsNullOrWhiteSpace(s):
                {
                    // Invariant culture keeps parsing independent of the user's locale, and
                    // RoundtripKind keeps a trailing Z as a UTC value; text that fails to parse is
                    // shown unchanged.
                    if (!DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
                        return s;
                    return Shared.Models.CalendarHelper.Format(parsed, mode);
                }

                // Null, empty or whitespace strings and values of any other type show a dash.
                default:
                    return "—";
            }
        }
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => Binding.DoNothing;
    }

    public class EqualityConverter : IMultiValueConverter
    {
        /// <summary>
        /// Returns true only when exactly two values are bound and object.Equals matches them, so
        /// boxed numbers compare by value.
        /// </summary>
        public object Convert(object[] values, Type t, object p, CultureInfo c)
            => values.Length == 2 && Equals(values[0], values[1]);
        public object[] ConvertBack(object v, Type[] t, object p, CultureInfo c)
            => throw new NotImplementedException();
    }

    public class NullToCollapsedConverter : IValueConverter
    {
        public object Convert(object v, Type t, object p, CultureInfo c)
            => v != null ? Visibility.Visible : Visibility.Collapsed;
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => v;
    }

    public class SecondsToHoursConverter : IValueConverter
    {
        public object Convert(object v, Type t, object p, CultureInfo c)
        {
            // Only long and int are accepted; any other value counts as zero and displays "0m".
            long seconds = v switch
            {
                long l => l,
                int i  => i,
                _      => 0L
            };
            // Integer division truncates: 3725 seconds gives h = 1 and m = 2, shown as "1h 2m",
            // while 119 seconds gives "1m".
            long h = seconds / 3600, m = (seconds % 3600) / 60;
            return h > 0 ? $"{h}h {m}m" : $"{m}m";
        }
        public object ConvertBack(object v, Type t, object p, CultureInfo c)
            => throw new NotImplementedException();
    }

    public class ExeIconConverter : IValueConverter
    {
        public object Convert(object v, Type t, object p, CultureInfo c)
        {
            // Returns null for a blank or missing path, so the bound image stays empty; any
            // failure during extraction is swallowed the same way.
            if (v is not string path || string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return null!;
            try
            {
                return ExtractIconBitmap(path);
            }
            catch
            {
                return null!;
            }
        }

        /// <summary>
        /// NoInlining keeps the System.Drawing call in its own method, so that assembly is resolved
        /// only when this method runs, which happens inside Convert's try block.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static object ExtractIconBitmap(string path)
        {
            // The Icon is disposed when the method returns, after CreateBitmapSourceFromHIcon has
            // built the bitmap from its handle; Int32Rect.Empty takes the whole icon.
            using var ico = System.Drawing.Icon.ExtractAssociatedIcon(path);
            if (ico == null) return null!;
            return Imaging.CreateBitmapSourceFromHIcon(
                ico.Handle,
                Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
        }

        public object ConvertBack(object v, Type t, object p, CultureInfo c)
            => throw new NotImplementedException();
    }
}
