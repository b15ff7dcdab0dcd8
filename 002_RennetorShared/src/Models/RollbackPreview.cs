namespace Rennetor.Shared.Models;

/// <summary>
/// Pre-flight numbers for the Rollback Session form. Computed by
/// PreviewSessionRollback() without making any changes — lets admins see
/// the conversion + charge math before committing.
/// </summary>
public class RollbackPreview
{
    /// <summary>
    /// A dry-run result: check Ok before using the numbers, because Message carries the reason on
    /// failure.
    /// </summary>
    public bool   Ok          { get; set; }
    public string Message     { get; set; } = "";
    public bool   IsActive    { get; set; }
    public bool   IsPaid      { get; set; }
    public decimal OldCost    { get; set; }
    public decimal NewCost    { get; set; }
    /// <summary>Member's payment to refund (only used when IsPaid).</summary>
    public decimal RefundDue  { get; set; }
    public int    OldMinutes  { get; set; }
    public int    NewMinutes  { get; set; }
    public DateTime NewEndTime { get; set; }
}
