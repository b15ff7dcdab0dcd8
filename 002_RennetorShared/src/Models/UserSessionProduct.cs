/*
 * Holds one product line on a tab: quantity and prices, an optional offer discount, payment state,
 * and how much of the charge came from time balance, bonus and cash balance. UserSession.TotalCost
 * sums NetPrice over non-void lines, and TotalPaid counts only the lines that are also paid.
 */
namespace Rennetor.Shared.Models;

// A product added to a member's tab.
public class UserSessionProduct
{
	public int Id { get; set; }
	public int SessionId { get; set; }
	/// <summary>
	/// Null when the product is not tied to a tab.
	/// </summary>
	public int? UserSessionId { get; set; }
	public int Quantity { get; set; }
	public decimal UnitPrice { get; set; }
	public decimal TotalPrice { get; set; }
	public decimal DiscountApplied { get; set; }
	public int? DiscountOfferId { get; set; }
	/// <summary>
	/// NetPrice is computed, not set: a TotalPrice of 50 with DiscountApplied of 10 gives 40, and
	/// that is the value tab totals use.
	/// </summary>
	public decimal NetPrice => TotalPrice - DiscountApplied;
	public bool IsPaid { get; set; }
	public bool IsVoid { get; set; }
	public int PaymentMethodId { get; set; }
	public string PaymentMethodName { get; set; } = "";
	public decimal TimeBalanceDeducted { get; set; }
	public decimal BonusDeducted { get; set; }
	public decimal BalanceDeducted { get; set; }
	public DateTime AddedAt { get; set; }
	public string ProductName { get; set; } = "";
	public string BankAccountName { get; set; } = "";
	public string PaidByName { get; set; } = "";
	public string AddedByName { get; set; } = "";
}
