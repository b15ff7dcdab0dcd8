using System.Globalization;
using System.Text;

namespace Rennetor.Admin.Windows;

/// <summary>
/// Small helpers for writing CSV exports; fields containing the separator,
/// quotes or newlines are quoted.
/// </summary>
internal static class CsvExport
{
    /// <summary>Quote a single CSV cell — escapes embedded quotes and quotes when the value contains a separator/newline.</summary>
    public static string Field(object? value, char sep)
    {
        // Dates and numbers use the invariant culture so the output does not change with the
        // machine's locale or decimal separator.
        var s = value switch
        {
            null           => "",
            bool b         => b ? "true" : "false",
            DateTime d     => d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            decimal dec    => dec.ToString(CultureInfo.InvariantCulture),
            double dbl     => dbl.ToString(CultureInfo.InvariantCulture),
            float f        => f.ToString(CultureInfo.InvariantCulture),
            IFormattable fm => fm.ToString(null, CultureInfo.InvariantCulture),
            _              => value.ToString() ?? ""
        };
        // Quoting follows the usual CSV rule: a cell containing the separator, a quote or a line
        // break is wrapped in quotes and its quotes are doubled, so a"b becomes "a""b".
        if (s.IndexOf(sep) >= 0 || s.IndexOf('"') >= 0 || s.IndexOf('\r') >= 0 || s.IndexOf('\n') >= 0)
            s = "\"" + s.Replace("\"", "\"\"") + "\"";
        return s;
    }

    /// <summary>Build a CSV document with a header row.</summary>
    public static string Build(IEnumerable<string> headers, IEnumerable<IEnumerable<object?>> rows, char sep)
    {
        var sb = new StringBuilder();
        AppendRow(sb, headers, sep);
        foreach (var row in rows) AppendRow(sb, row, sep);
        return sb.ToString();
    }

    private static void AppendRow(StringBuilder sb, IEnumerable<object?> cells, char sep)
    {
        var first = true;
        foreach (var c in cells)
        {
            if (!first) sb.Append(sep);
            sb.Append(Field(c, sep));
            first = false;
        }
        // Every row ends in CRLF, the last one included; an empty row gives just the line break.
        sb.Append("\r\n");
    }
}
