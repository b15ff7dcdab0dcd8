namespace Rennetor.Shared.Models;

public enum PaymentMethodType
{
	/// <summary>
	/// Stored kinds of payment method.
	/// </summary>
	Cash,
	Pos,

	/// <summary>Pays from the member's wallet.</summary>
	Balance,

	/// <summary>Money collected via bank transfer.</summary>
	MobileTransfer
}
