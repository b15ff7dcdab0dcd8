namespace Rennetor.Shared.Models;

/// <summary>
/// A single billed session on one computer, with its cost breakdown, payment audit snapshots and
/// void state.
/// </summary>
public class Session
{
    public int      Id               { get; set; }
    public int      ComputerId        { get; set; }
    public int      ComputerNumber    { get; set; }
    /// <summary>
    /// A null MemberId means a guest session; DisplayMemberName relies on this.
    /// </summary>
    public int?     MemberId          { get; set; }
    public string   MemberName        { get; set; } = "Guest";
    public SessionType   Type          { get; set; }
    public SessionStatus Status        { get; set; }
    /// <summary>
    /// Defaults to local time, not UTC.
    /// </summary>
    public DateTime      StartTime     { get; set; } = DateTime.Now;
    public DateTime?     EndTime       { get; set; }
    public int      AllocatedMinutes { get; set; }
    public int      UsedMinutes      { get; set; }
    public decimal  RatePerHour      { get; set; }
    public decimal  TotalCost        { get; set; }
    public decimal  ProductsCost     { get; set; }
    /// <summary>
    /// True when TotalCost is fully covered — by the payment method
    /// or if no payment is required. Set by the server per scenario A/B/C.
    /// </summary>
    public bool     IsPaid           { get; set; }
    public DateTime? DatePaid        { get; set; }
    /// <summary>Time remaining in seconds when the session ended.</summary>
    public int TimeRemainingSeconds  { get; set; }
    /// <summary>Set at session end; used by client to display what was credited.</summary>
    [Newtonsoft.Json.JsonIgnore]
    public decimal CreditedAmount        { get; set; }
    [Newtonsoft.Json.JsonIgnore]
    public int     BalanceExtendedSeconds { get; set; }
    /// <summary>Unused seconds carried over from the previous session when member starts a new one.</summary>
    public int     CarryOverSeconds  { get; set; }
    /// <summary>True when the session has been voided (need to pause daily cap accrual).</summary>
    public bool     IsVoid            { get; set; }
    /// <summary>Timestamp when the session was voided (from DB).</summary>
    public DateTime? VoidedAt         { get; set; }
    /// <summary>True when the session has been hidden (need to exclude from revenue/daily cap).</summary>
    public bool     IsHidden          { get; set; }
    /// <summary>True once all refund/extension work for this void has been finalized.</summary>
    public bool     TimeCreditResolved { get; set; }
    /// <summary>Optional — FK to member_offers; tracks which offer was applied.</summary>
    public int?     MemberOfferId      { get; set; }
    /// <summary>Which pricing profile computed this session's TotalCost.</summary>
    public int?     PricingProfileId   { get; set; }
    /// <summary>Number of players configured when the session was booked.</summary>
    public int      PlayerCount        { get; set; } = 1;
    /// <summary>The associated user session that owns this session.</summary>
    public int? UserSessionId { get; set; }

    // -- Payment audit (populated on finalize / void) --------------------
    /// <summary>Fixed fee applied when the session started (snapshot from PricingProfile.StartFee).</summary>
    public decimal StartFee { get; set; }
    /// <summary>Bonus balance consumed by this session.</summary>
    public decimal BonusAmountUsed { get; set; }
    /// <summary>Offer discount amount applied to the session.</summary>
    public decimal DiscountAmountApplied { get; set; }
    /// <summary>Tax amount added to TotalCost when TaxMode=Excluded.</summary>
    public decimal TaxAmount { get; set; }
    /// <summary>Total balance deducted from member at finalize (= remaining cost).</summary>
    public decimal BalanceDeducted { get; set; }
    /// <summary>
    /// BalanceOnlyDeducted, TimeBalanceDeducted and BonusDeducted split the deduction by funding
    /// source.
    /// </summary>
    public decimal BalanceOnlyDeducted { get; set; }
    public decimal TimeBalanceDeducted { get; set; }
    public decimal BonusDeducted { get; set; }
    /// <summary>Member's balance BEFORE this session was finalized (snapshot).</summary>
    public decimal MemberBalance { get; set; }
    /// <summary>Member's total debt AFTER this session was finalized (snapshot).</summary>
    public decimal MemberTotalDebt { get; set; }
    /// <summary>Payment method ID used to collect remaining debt (-1 = not collected/deferred).</summary>
    public int PaymentMethodId { get; set; }

    // -- UI display fields (populated by JOIN, not stored separately) ----
    /// <summary>Member login username — populated by JOIN.</summary>
    public string MemberUsername { get; set; } = "";
    /// <summary>Payment method name — populated by JOIN.</summary>
    public string PaymentMethodName { get; set; } = "";
    /// <summary>Payment method bank account — populated by JOIN.</summary>
    public string PaymentMethodBankAccount { get; set; } = "";
    /// <summary>
    /// Notes and Products default to empty values, so they are never null after construction.
    /// </summary>
    public string Notes { get; set; } = "";
    public List<SessionProduct> Products { get; set; } = new();
    /// <summary>Cost still owed after the balance deduction.</summary>
    public decimal RemainingCost => TotalCost - BalanceDeducted;
    /// <summary>Gross session cost the member would have paid before any bonus credit.</summary>
    public decimal GrossCost   => TotalCost + BonusAmountUsed + DiscountAmountApplied;

    /// <summary>The applied rate scaled by how many players are actually in this session.
    /// Extra player charge is added only when PricingProfile.ExtraPlayerRatePerHour
    /// is non-zero AND profile.BaseRateIncludedPlayers doesn't cover those slots.
    /// It is additive (+$X/hr/player).</summary>
    public decimal GetEffectiveRatePerHour(PricingProfile? profile)
    {
        // With no profile, the stored rate is used without any player surcharge.
        if (profile == null) return RatePerHour;
        // At least one player is always included, even if the profile holds 0 or a negative
        // number.
        int included = Math.Max(1, profile.BaseRateIncludedPlayers);
        int extras   = Math.Max(0, PlayerCount - included);
        // A negative surcharge is clamped to 0, so extra players can never lower the rate.
        decimal surcharge = Math.Max(0m, profile.ExtraPlayerRatePerHour);
        // For example, a rate of 4, 4 players, 2 included and a surcharge of 1.5 gives 4 + 2 × 1.5
        // = 7.
        return RatePerHour + (extras * surcharge);
    }

    public string StatusLabel
    {
        get
        {
            // The order matters: a voided session shows as Voided even when it was paid.
            if (IsVoid) return "Voided";
            if (!IsPaid) return "Unpaid";
            // Was at least one bonus component used, and the total cost was zero after bonus?
            if (BonusAmountUsed > 0m && TotalCost == 0m)
                return "Paid · Bonus credit";
            // Some bonus still consumed within a full payment — still label as Paid.
            else if (!string.IsNullOrEmpty(PaymentMethodName))
                return $"Paid · {PaymentMethodName}";
            else
                return "Paid";
        }
    }

    /// <summary>
    /// Display name for the member. Prefers the login username; falls back to
    /// "Guest-PC-XX" for guest sessions, or the stored MemberName for legacy rows.
    /// </summary>
    public string DisplayMemberName
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(MemberUsername)) return MemberUsername;
            // For example, guest computer 7 gives "Guest-PC-07".
            return MemberId.HasValue ? MemberName : $"Guest-PC-{ComputerNumber:D2}";
        }
    }
}
