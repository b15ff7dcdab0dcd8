namespace Rennetor.Shared.Models;

/// <summary>
/// One product line in a session; the offer discount is stored separately from the gross price.
/// </summary>
public class SessionProduct
{
    public int       Id           { get; set; }
    public int       SessionId    { get; set; }
    public int?      UserSessionId { get; set; }
    public int       ProductId    { get; set; }
    public string    ProductName  { get; set; } = string.Empty;
    public int       Quantity     { get; set; } = 1;
    /// <summary>Price per unit BEFORE any offer discount was applied.</summary>
    public decimal   UnitPrice    { get; set; }
    /// <summary>Cost per unit of the product (from Product.CostPrice) at the time of sale.</summary>
    public decimal   CostPrice    { get; set; }
    /// <summary>UnitPrice × Quantity (gross, before offer discount).</summary>
    public decimal   TotalPrice   { get; set; }
    /// <summary>Offer discount applied to this product line.</summary>
    public decimal   DiscountApplied { get; set; }
    /// <summary>
    /// Computed from the stored TotalPrice, which is not re-derived from UnitPrice times Quantity.
    /// </summary>
    public decimal   NetPrice        => TotalPrice - DiscountApplied;  // = actually charged
    /// <summary>ID of the MemberOffer used for this discount (null = no offer applied).</summary>
    public int?      DiscountOfferId { get; set; }
    public decimal   TaxAmount       { get; set; }
    public bool      IsPaid          { get; set; }
    /// <summary>True when this product line has been voided (no charge, stays visible in POS).</summary>
    public bool      IsVoid { get; set; }
    /// <summary>
    /// PaymentMethodId is an int here, while MemberId and PaidAt are nullable.
    /// </summary>
    public int       PaymentMethodId { get; set; }
    public int?      MemberId        { get; set; }
    public DateTime? PaidAt          { get; set; }
    public DateTime  AddedAt         { get; set; } = DateTime.Now;
    public DateTime? VoidedAt        { get; set; }
    /// <summary>Amount charged against the member's balance (positive = deducted).</summary>
    public decimal   BalanceDeducted { get; set; }
    /// <summary>Amount charged against the member's bonus credit (positive = deducted).</summary>
    public decimal   BonusDeducted   { get; set; }

    // -- UI display fields (populated by JOIN, not stored separately) ------------
    /// <summary>Payment method name — populated by JOIN. Kept flat so the client doesn't need _paymentMethods.</summary>
    public string PaymentMethodName        { get; set; } = "";
    /// <summary>Payment method bank account number — populated by JOIN.</summary>
    public string PaymentMethodBankAccount  { get; set; } = "";
    /// <summary>Member login username — populated by JOIN.</summary>
    public string MemberUsername            { get; set; } = "";
}
