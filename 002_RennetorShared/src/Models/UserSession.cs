namespace Rennetor.Shared.Models;

// One running "tab" per member: its bookings and the products and offers added
// in between all settle together.
public class UserSession
{
	public int Id { get; set; }
	public int MemberId { get; set; }
	public UserSessionStatus Status { get; set; }
	public DateTime CreatedAt { get; set; }
	public DateTime? ClosedAt { get; set; }

	// Derived from the session list; what a tab is actually worth.
	public decimal TotalCost =>
		Sessions.Where(s => !s.IsVoid && !s.IsActive).Sum(s => s.TimeCost)
		+ Products.Where(p => !p.IsVoid).Sum(p => p.NetPrice)
		+ ActiveOffers.Where(o => !o.IsVoid).Sum(o => o.AssignedPrice);

	/// <summary>
	/// An unpaid finished booking counts what was already paid, capped at its time cost. For
	/// example, a cost of 50 with 70 already paid counts as 50.
	/// </summary>
	public decimal TotalPaid =>
		Sessions.Where(s => !s.IsVoid && !s.IsActive).Sum(s => s.IsPaid ? s.TimeCost : Math.Min(s.TimeCost, s.AlreadyPaidAmount))
		+ Products.Where(p => !p.IsVoid && p.IsPaid).Sum(p => p.NetPrice)
		+ ActiveOffers.Where(o => !o.IsVoid && o.IsPaid).Sum(o => o.AssignedPrice);

	/// <summary>
	/// Clamped at zero, so an overpaid tab shows nothing owed rather than a negative amount.
	/// </summary>
	public decimal Outstanding => Math.Max(0, TotalCost - TotalPaid);

	/// <summary>
	/// Active bookings are left out of both totals until they stop running.
	/// </summary>
	public List<UserSessionSession> Sessions { get; set; } = [];
	public List<UserSessionProduct> Products { get; set; } = [];
	public List<MemberOffer> ActiveOffers { get; set; } = [];
}
