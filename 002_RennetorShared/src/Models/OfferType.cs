namespace Rennetor.Shared.Models;

/// <summary>Which discount/bonus strategy an offer uses.</summary>
public enum OfferType
{
	// Stored ints are persisted — never renumber an existing value.
	BonusCharge,
	/// <summary>
	/// Persisted ints: new strategies go at the end.
	/// </summary>
	Discount,
	Cashback
}
