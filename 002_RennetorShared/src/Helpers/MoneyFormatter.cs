using System.Globalization;
using Rennetor.Shared.Models;

namespace Rennetor.Shared.Helpers;

/// <summary>
/// Renders and rounds money per the configured currency (code + symbol +
/// digits).
/// </summary>
public static class MoneyFormatter
{
	/// <summary>Renders amount with grouped digits and the currency's decimals (none or two), in the invariant culture.</summary>
	public static string Format(decimal amount, string currencyCode)
	{
		CurrencyInfo c = CurrencyCatalog.Get(currencyCode);
		// Only zero or two decimals are rendered. For example, 1234.5 with two digits gives
		// 1,234.50.
		string number = amount.ToString(c.DecimalDigits == 0 ? "N0" : "N2", CultureInfo.InvariantCulture);
		return c.SymbolBefore ? c.Symbol + number : number + " " + c.Symbol;
	}

	/// <summary>Rounds amount to the currency's smallest unit (e.g. 0 for toman).</summary>
	public static decimal Round(decimal amount, string currencyCode)
	{
		CurrencyInfo c = CurrencyCatalog.Get(currencyCode);
		// Halves round away from zero: 2.5 with zero digits gives 3, and -2.5 gives -3.
		return Math.Round(amount, c.DecimalDigits, MidpointRounding.AwayFromZero);
	}
}
