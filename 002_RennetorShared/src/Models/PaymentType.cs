namespace Rennetor.Shared.Models;

public enum PaymentType
{
	/// <summary>
	/// Kinds of payment recorded against a charge.
	/// </summary>
	Balance,
	Cash,
	Card,
	External,
	/// <summary>Unsettled charge recorded as a receivable, resolved by a later payment.</summary>
	Debt,
	/// <summary>Given free of charge; nothing is collected.</summary>
	Complimentary,
}
