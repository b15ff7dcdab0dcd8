namespace Rennetor.Shared.Models;

/// <summary>A member's request to gift an offer package to another member.</summary>
public class GiftRequest
{
    /// <summary>
    /// Status, ProcessedAt and ProcessedByEmployeeId record the staff decision on the request;
    /// ProcessedAt stays null until then.
    /// </summary>
    public int               Id                    { get; set; }
    public int               FromMemberId          { get; set; }
    public int               ToMemberId            { get; set; }
    public int               OfferPackageId        { get; set; }
    public GiftRequestStatus Status                { get; set; }
    public string?           ProcessedAt           { get; set; }
    public int?              ProcessedByEmployeeId { get; set; }

    // UI display fields (populated via JOINs)
    public string FromMemberName   { get; set; } = "";
    public string ToMemberName     { get; set; } = "";
    public string OfferPackageName { get; set; } = "";
    public string RequestedAt      { get; set; } = "";
    /// <summary>
    /// Defaults to empty rather than null, so display code can bind to it without a null check.
    /// </summary>
    public string RejectionReason  { get; set; } = "";
}
