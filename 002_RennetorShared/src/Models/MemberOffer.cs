namespace Rennetor.Shared.Models;

/// <summary>
/// An offer package assigned to one member, with its remaining bonus and cover, its lifecycle
/// status and the price and values captured at assignment time.
/// </summary>
public class MemberOffer
{
    public int Id { get; set; }
    public int MemberId { get; set; }
    public int OfferPackageId { get; set; }
    public OfferType OfferType { get; set; }
    public decimal BonusRemaining { get; set; }
    /// <summary>
    /// Nullable, unlike BonusRemaining, so a missing cover amount stays distinct from a cover of
    /// zero.
    /// </summary>
    public decimal? CoverRemaining { get; set; }
    /// <summary>
    /// Dates on this model are kept as strings rather than DateTime, so any comparison or parsing
    /// happens wherever they are read.
    /// </summary>
    public string? StartDate { get; set; }
    public string? EndDate { get; set; }
    public MemberOfferStatus Status { get; set; }
    public string? ConsumedAt { get; set; }
    public int AssignedByEmployeeId { get; set; }
    public int? VoidedByEmployeeId { get; set; }
    public string? VoidedAt { get; set; }
    public int? SourceCashbackMemberOfferId { get; set; }
    public string? NextRenewalAt { get; set; }
    /// <summary>
    /// A snapshot, so later edits to the package do not change what this member already holds.
    /// </summary>
    public decimal PercentValue { get; set; }   // snapshot of OfferPackage.PercentValue
    public decimal AmountValue { get; set; }    // snapshot of OfferPackage.AmountValue

    // UI display fields (populated via JOINs)
    public string OfferPackageName { get; set; } = "";
    public string AssignedAt { get; set; } = "";
    /// <summary>
    /// Derived only from Status; there is no separate stored flag to keep in step with it.
    /// </summary>
    public bool IsVoid => Status == MemberOfferStatus.Voided;

    // Payment tracking — whether the package price has been collected
    public bool IsPaid { get; set; }
    public DateTime? PaidAt { get; set; }
    // Link to the payment method used (if any).
    public int PaymentMethodId { get; set; } = -1;      // -1 = not yet selected
    // Snapshot of the package price at assignment time – used for correct refund calculations.
    public decimal AssignedPrice { get; set; }

    // ── Snapshot fields (mirrors membercashback exactly) ──────────
    // Cashback subscriptions: amount the member withheld from the cashback cycle.
    // Regular offers: 0.
    public decimal MemberCashbackGiven { get; set; }
    // Cashback subscriptions: balance deducted for the subscription fee (= AssignedPrice).
    // Regular offers: always 0 — offers use Status=Unpaid for partial void, not balance deduction.
    public decimal BalanceDeducted { get; set; }

    // ── Snapshot fields for UI reports ───────────────────────────
    /// <summary>Snapshot of the applicable time for this offer.</summary>
    public bool AppliesToSessions { get; set; } = true;
    /// <summary>Snapshot of the applicable products for this offer.</summary>
    public bool AppliesToProducts { get; set; } = true;
    /// <summary>Name of the employee who assigned the offer (Username).</summary>
    public string PaidBy { get; set; } = "";
    /// <summary>Name of the employee who voided the offer (Username or DisplayName).</summary>
    public string VoidedBy { get; set; } = "";
    /// <summary>Member username (for display).</summary>
    public string MemberUsername { get; set; } = "";

    // Payment method flat fields (populated via JOIN — avoids client-side lookup)
    public string PaymentMethodName { get; set; } = "";
    public string PaymentMethodBankAccount { get; set; } = "";
}
