namespace Rennetor.Shared.Models;

/// <summary>
/// A product order placed from a computer; MemberId stays null for a guest.
/// </summary>
public class ProductRequest
{
    public int Id { get; set; }
    public int ComputerNumber { get; set; }
    public int? SessionId { get; set; }
    public int? MemberId { get; set; }
    public string MemberName { get; set; } = string.Empty;
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public int Quantity { get; set; } = 1;
    public decimal UnitPrice { get; set; }
    /// <summary>
    /// Computed on every read, so it always follows the current UnitPrice and Quantity.
    /// </summary>
    public decimal TotalPrice => UnitPrice * Quantity;
    /// <summary>
    /// Uses local time, not UTC.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public ProductRequestStatus Status { get; set; } = ProductRequestStatus.Pending;

    /// <summary>
    /// Set by admin when approving a member request.
    /// Ignored for guest requests.
    /// When true, total price is deducted from member balance.
    /// When false, total price is deducted from member debt.
    /// </summary>
    public bool DeductFromBalance { get; set; } = false;
}
