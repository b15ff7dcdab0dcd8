/*
 * Records one booking inside a tab: the machine, times, rate, cost split into time and attached
 * products, payment and void state, and how the charge was drawn from the wallet. UserSession
 * totals skip bookings that are void or still active.
 */
namespace Rennetor.Shared.Models;

// One booking contained in a member's tab.
public class UserSessionSession
{
	public int Id { get; set; }
	public int UserSessionId { get; set; }
	public int ComputerNumber { get; set; }
	public SessionType Type { get; set; }
	public DateTime StartTime { get; set; }
	public DateTime? EndTime { get; set; }
	public int UsedMinutes { get; set; }
	public decimal RatePerHour { get; set; }
	public decimal TotalCost { get; set; }
	/// <summary>
	/// TimeCost subtracts this from TotalCost, so a total of 120 with 20 in products leaves 100 of
	/// time.
	/// </summary>
	public decimal ProductsCost { get; set; }
	// Pure time cost — total cost minus attached products.
	public decimal TimeCost => TotalCost - ProductsCost;
	public bool IsPaid { get; set; }
	public bool IsVoid { get; set; }
	/// <summary>
	/// Active bookings stay out of UserSession cost and paid totals until IsActive is cleared.
	/// </summary>
	public bool IsActive { get; set; }
	public int PaymentMethodId { get; set; }
	public string PaymentMethodName { get; set; } = "";
	public decimal ActualUsedTimeCost { get; set; }
	/// <summary>
	/// For an unpaid booking, TotalPaid counts the smaller of TimeCost and this value. With a
	/// TimeCost of 100, a payment of 30 counts 30, and a payment of 150 still counts only 100.
	/// </summary>
	public decimal AlreadyPaidAmount { get; set; }
	public int AllocatedMinutes { get; set; }
	/// <summary>Member time-credit consumed on this tab.</summary>
	public decimal TimeBalanceDeducted { get; set; }

	public decimal BonusDeducted { get; set; }
	public decimal BalanceDeducted { get; set; }
	public string BankAccountName { get; set; } = "";
	public string PaidByName { get; set; } = "";
	public string StartedByName { get; set; } = "";
	public string VoidedByName { get; set; } = "";
	public string Notes { get; set; } = "";
	public int PlayerCount { get; set; } = 1;
}
