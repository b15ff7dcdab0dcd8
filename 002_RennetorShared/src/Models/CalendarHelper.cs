/*
 * Converts dates between the Gregorian, Persian and Hijri calendars, keyed by the strings
 * "Christian", "Solar" and "Lunar", for display, parsing and period starts. A process-wide current
 * system is set through SetCurrent, which raises CalendarChanged, and the two-argument Format
 * reads it. Each conversion builds a fresh .NET calendar object. Where a conversion catches a
 * failure, it falls back to Gregorian values, so callers get a string or date instead of an
 * exception. Any system string other than "Solar" or "Lunar" is treated as Gregorian.
 */
using System.Globalization;

namespace Rennetor.Shared.Models
{
    /// <summary>
    /// Supported calendar systems.
    ///   Christian — Gregorian  e.g. 2026-06-01
    ///   Solar     — Persian/Shamsi e.g. 1405/03/12
    ///   Lunar     — Hijri/Islamic  e.g. 1447/12/09
    /// </summary>
    public static class CalendarHelper
    {
        /// <summary>
        /// Format returns this for DateTime.MinValue, so unset dates show a dash rather than year
        /// 1.
        /// </summary>
        public const string EmptyDate = "—";

        /// <summary>
        /// Shared by the whole process, and only SetCurrent changes it.
        /// </summary>
        private static string _current = "Christian";
        public static string Current => _current;

        public static event Action<string>? CalendarChanged;

        public static void SetCurrent(string system)
        {
            // Null becomes "Christian", and any other string is stored as given. The event fires
            // on every call, even when the value is unchanged.
            _current = system ?? "Christian";
            CalendarChanged?.Invoke(_current);
        }

        // ── Language mapping ──────────────────────────────────────────────────

        public static string ToWpfLanguage(string calSystem) => calSystem switch
        {
            "Solar" => "fa-IR",
            "Lunar" => "ar-SA",
            _ => "en-US",
        };

        // ── Format: (DateTime, calSystem, showTime) ───────────────────────────

        public static string FormatDate(DateTime dt, string calSystem, string timeFmt = "")
        {
            string datePart;
            try
            {
                // Gregorian output uses dashes while Solar and Lunar use slashes, unlike Format,
                // which uses slashes for all three.
                datePart = calSystem == "Solar" ? FormatSolar(dt)
                         : calSystem == "Lunar" ? FormatLunar(dt)
                         : dt.ToString("yyyy-MM-dd");
            }
            catch { datePart = dt.ToString("yyyy-MM-dd"); }

            if (!string.IsNullOrEmpty(timeFmt))
                return datePart + " " + dt.ToString(timeFmt);
            return datePart;
        }

        // ── Format full-form: YYYY/MM/DD  style ───────────────────────────────
        public static string Format(DateTime dt, string style)
            => Format(dt, _current, style);

        public static string Format(DateTime dt, string calSystem, string style)
        {
            if (dt == DateTime.MinValue) return EmptyDate;

            var (year, month, day) = GetParts(dt, calSystem);
            var inv = CultureInfo.InvariantCulture;

            // For parts year 1405, month 3, day 12, "short" gives 03/12 and "yy" gives 05/03/12.
            // Any other style gives 1405/03/12.
            string datePart = style switch
            {
                "short" or "shortt" or "shorts"
                    => month.ToString("D2", inv) + "/" + day.ToString("D2", inv),
                "yy" or "yyt"
                    => $"{(year % 100).ToString("D2", inv)}/{month.ToString("D2", inv)}/{day.ToString("D2", inv)}",
                _   => $"{year.ToString("D4", inv)}/{month.ToString("D2", inv)}/{day.ToString("D2", inv)}",
            };

            // A trailing "s" adds seconds and a trailing "t" adds hours and minutes, while "full"
            // alone has no time. For example, "fullt" at 09:07 gives 1405/03/12 09:07.
            string timePart = style switch
            {
                "fulls" or "shorts" => dt.ToString("HH:mm:ss", inv),
                "fullt" or "shortt" or "yyt" => dt.ToString("HH:mm", inv),
                _ => "",
            };

            return timePart.Length > 0 ? datePart + " " + timePart : datePart;
        }

        // ── Internal parts extractor ──────────────────────────────────────────
        private static (int year, int month, int day) GetParts(DateTime dt, string calSystem)
        {
            try
            {
                // Each branch creates three separate calendar instances. A date outside the
                // calendar's supported range throws, and the catch answers with the Gregorian
                // parts.
                return calSystem switch
                {
                    "Solar" => (
                        new PersianCalendar().GetYear(dt),
                        new PersianCalendar().GetMonth(dt),
                        new PersianCalendar().GetDayOfMonth(dt)),
                    "Lunar" => (
                        new HijriCalendar().GetYear(dt),
                        new HijriCalendar().GetMonth(dt),
                        new HijriCalendar().GetDayOfMonth(dt)),
                    _ => (dt.Year, dt.Month, dt.Day),
                };
            }
            catch { return (dt.Year, dt.Month, dt.Day); }
        }

        // ── FormatSolar helper ────────────────────────────────────────────────
        private static string FormatSolar(DateTime dt)
        {
            var p = new PersianCalendar();
            int y = p.GetYear(dt), m = p.GetMonth(dt), d = p.GetDayOfMonth(dt);
            return $"{y:D4}/{m:D2}/{d:D2}";   // e.g. 1405/03/12
        }

        private static string FormatLunar(DateTime dt)
        {
            var h = new HijriCalendar();
            int y = h.GetYear(dt), m = h.GetMonth(dt), d = h.GetDayOfMonth(dt);
            return $"{y:D4}/{m:D2}/{d:D2}";  // e.g. 1447/12/09
        }

        // ── Hint text shown under DateTimePicker ─────────────────────────────
        public static string GetFormatHint(string calSystem) => calSystem switch
        {
            "Solar" => "YYYY/MM/DD (شمسی)",
            "Lunar" => "YYYY/MM/DD (قمری)",
            _       => "YYYY-MM-DD",
        };

        // ── Week / month start ────────────────────────────────────────────────
        public static DateTime GetWeekStart(DateTime dt, string calSystem)
        {
            // Christian week starts Sunday; Persian week starts Saturday
            DayOfWeek firstDay = calSystem == "Solar" ? DayOfWeek.Saturday : DayOfWeek.Sunday;
            // Counts the days back to the week's first day. A Wednesday (3) under Solar, whose
            // week starts Saturday (6), gives (3 - 6 + 7) % 7 = 4. Under any other system the week
            // starts Sunday (0), which gives 3.
            int diff = ((int)dt.DayOfWeek - (int)firstDay + 7) % 7;
            return dt.Date.AddDays(-diff);
        }

        public static DateTime GetMonthStart(DateTime dt, string calSystem)
        {
            try
            {
                // Finds the year and month in the chosen calendar and converts day 1 of that month
                // back to a Gregorian DateTime at midnight.
                return calSystem switch
                {
                    "Solar" => new PersianCalendar().ToDateTime(
                        new PersianCalendar().GetYear(dt),
                        new PersianCalendar().GetMonth(dt), 1, 0, 0, 0, 0),
                    "Lunar" => new HijriCalendar().ToDateTime(
                        new HijriCalendar().GetYear(dt),
                        new HijriCalendar().GetMonth(dt), 1, 0, 0, 0, 0),
                    _ => new DateTime(dt.Year, dt.Month, 1),
                };
            }
            catch { return new DateTime(dt.Year, dt.Month, 1); }
        }

        // ── Parse user-typed date back to DateTime ────────────────────────────
        public static bool TryParseDate(string s, string calSystem, out DateTime result)
        {
            result = DateTime.MinValue;
            if (string.IsNullOrWhiteSpace(s)) return false;
            try
            {
                // Either separator is accepted and they may be mixed, so "1405/3-12" parses. Parts
                // are read as year, month, day.
                var parts = s.Split('/', '-');
                if (parts.Length != 3) return false;
                if (!int.TryParse(parts[0], out int y)) return false;
                if (!int.TryParse(parts[1], out int m)) return false;
                if (!int.TryParse(parts[2], out int d)) return false;

                // Out-of-range parts such as month 13 throw here and are caught below, which
                // leaves result at MinValue and returns false.
                result = calSystem switch
                {
                    "Solar" => new PersianCalendar().ToDateTime(y, m, d, 0, 0, 0, 0),
                    "Lunar" => new HijriCalendar().ToDateTime(y, m, d, 0, 0, 0, 0),
                    _       => new DateTime(y, m, d),
                };
                return true;
            }
            catch { return false; }
        }
    }
}
