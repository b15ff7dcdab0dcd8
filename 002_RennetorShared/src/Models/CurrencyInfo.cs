/*
 * Describes a currency by code, name, symbol, decimal places and symbol position, and keeps a
 * fixed catalog of currencies for a picker. CurrencyCatalog.Get looks a code up in a dictionary
 * built from the catalog. For null or unknown codes it falls back to the first entry, Iranian
 * Toman.
 */
namespace Rennetor.Shared.Models
{
    public class CurrencyInfo
    {
        /// <summary>
        /// Defaults to the same code as the catalog's first entry, which is also Get's fallback.
        /// </summary>
        public string Code           { get; set; } = "IRT";
        public string Name           { get; set; } = "";
        public string Symbol         { get; set; } = "";
        public int    DecimalDigits  { get; set; }
        public bool   SymbolBefore   { get; set; } = true;

        /// <summary>
        /// For example, the USD entry shows as "USD – US Dollar ($)", and ToString returns the same
        /// text for list controls.
        /// </summary>
        public string DisplayName    => $"{Code} – {Name} ({Symbol})";
        public override string ToString() => DisplayName;
    }

    /// <summary>Static catalog of world currencies for the picker UI.</summary>
    public static class CurrencyCatalog
    {
        /// <summary>
        /// All[0] is the fallback in Get, so the first entry must stay first. Codes must be unique,
        /// while symbols such as "$" may repeat.
        /// </summary>
        public static readonly CurrencyInfo[] All =
        [
            new() { Code = "IRT", Name = "Iranian Toman",  Symbol = "Toman", DecimalDigits = 0, SymbolBefore = false },
            new() { Code = "IRR", Name = "Iranian Rial",   Symbol = "Rial",   DecimalDigits = 0, SymbolBefore = false },
            new() { Code = "USD", Name = "US Dollar",      Symbol = "$",      DecimalDigits = 2, SymbolBefore = true },
            new() { Code = "EUR", Name = "Euro",           Symbol = "€",      DecimalDigits = 2, SymbolBefore = true },
            new() { Code = "PHP", Name = "Philippine Peso",Symbol = "₱",      DecimalDigits = 2, SymbolBefore = true },
            new() { Code = "IDR", Name = "Indonesian Rupiah",Symbol = "Rp",    DecimalDigits = 0, SymbolBefore = true },
            new() { Code = "VND", Name = "Vietnamese Dong",Symbol = "₫",       DecimalDigits = 0, SymbolBefore = false },
            new() { Code = "INR", Name = "Indian Rupee",   Symbol = "₹",      DecimalDigits = 2, SymbolBefore = true },
            new() { Code = "TRY", Name = "Turkish Lira",   Symbol = "₺",      DecimalDigits = 2, SymbolBefore = true },
            new() { Code = "RUB", Name = "Russian Ruble",  Symbol = "₽",      DecimalDigits = 2, SymbolBefore = false },
            new() { Code = "EGP", Name = "Egyptian Pound", Symbol = "E£",     DecimalDigits = 2, SymbolBefore = true },
            new() { Code = "PKR", Name = "Pakistani Rupee",Symbol = "₨",      DecimalDigits = 0, SymbolBefore = true },
            new() { Code = "BDT", Name = "Bangladeshi Taka",Symbol = "৳",     DecimalDigits = 2, SymbolBefore = true },
            new() { Code = "NGN", Name = "Nigerian Naira", Symbol = "₦",      DecimalDigits = 2, SymbolBefore = true },
            new() { Code = "BRL", Name = "Brazilian Real", Symbol = "R$",     DecimalDigits = 2, SymbolBefore = true },
            new() { Code = "MXN", Name = "Mexican Peso",  Symbol = "$",       DecimalDigits = 2, SymbolBefore = true },
            new() { Code = "SAR", Name = "Saudi Riyal",    Symbol = "SAR",    DecimalDigits = 2, SymbolBefore = false },
            new() { Code = "THB", Name = "Thai Baht",      Symbol = "฿",      DecimalDigits = 2, SymbolBefore = true },
            new() { Code = "MYR", Name = "Malaysian Ringgit",Symbol = "RM",   DecimalDigits = 2, SymbolBefore = true },
            new() { Code = "MAD", Name = "Moroccan Dirham",Symbol = "DH",      DecimalDigits = 2, SymbolBefore = false },
            new() { Code = "DZD", Name = "Algerian Dinar", Symbol = "DA",      DecimalDigits = 2, SymbolBefore = false },
            new() { Code = "ARS", Name = "Argentine Peso", Symbol = "$",       DecimalDigits = 2, SymbolBefore = true },
        ];

        /// <summary>
        /// Must stay declared after All, because static fields initialize in text order and moving
        /// it above would read All as null. ToDictionary throws on a duplicate code, which would
        /// fail the whole type at first use.
        /// </summary>
        private static readonly Dictionary<string, CurrencyInfo> _byCode =
            All.ToDictionary(c => c.Code);

        /// <summary>
        /// Lookup is case-sensitive, so "usd" falls back just like null or unknown codes. The
        /// returned object is the shared catalog instance, so setting its properties changes it for
        /// every caller.
        /// </summary>
        public static CurrencyInfo Get(string? code) =>
            code != null && _byCode.TryGetValue(code, out var c) ? c : All[0];
    }
}
