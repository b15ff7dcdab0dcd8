namespace Rennetor.Shared.Helpers;

// One source of truth for whether a member's wallet fully covers a charge.
public static class WalletCoverage
{
	/// <summary>Session time ↔ balance + bonus + time_balance ≥ cost.</summary>
	public static bool CoversSessionTime(decimal timeCost, decimal balanceOnly, decimal bonus, decimal timeBalance)
		=> timeCost > 0 && balanceOnly + bonus + timeBalance >= timeCost;

	/// <summary>Product charge ↔ net price ≤ cash + bonus.</summary>
	public static bool CoversProduct(decimal netPrice, decimal balance, decimal bonus)
		=> netPrice > 0 && balance + bonus >= netPrice;

	/// <summary>Time credit top-up ↔ amount ≤ cash + bonus + time_balance.</summary>
	public static bool CoversTimeCredit(decimal amount, decimal balance, decimal bonus, decimal timeBalance)
		=> amount > 0 && balance + bonus + timeBalance >= amount;

	/// <summary>Offer assignment ↔ cash balance only; bonus and time_balance excluded by design.</summary>
	public static bool CoversOffer(decimal assignedPrice, decimal balance)
		=> assignedPrice > 0 && balance >= assignedPrice;
}
