namespace Rennetor.Shared.Models;

/// <summary>
/// A single row in the stock report submission.
/// One row per product per submission.
/// </summary>
public class StockReportEntry
{
    /// <summary>
    /// Each row is a snapshot, so its names stay as they were when the count was taken.
    /// </summary>
    public int      Id             { get; set; }
    public DateTime Timestamp      { get; set; }
    public int      EmployeeId     { get; set; }
    public string   EmployeeName   { get; set; } = string.Empty;
    public int      ProductId      { get; set; }
    public string   ProductName    { get; set; } = string.Empty;
    /// <summary>Stock level the system showed when the employee was counting.</summary>
    public int      StockAtReport  { get; set; }
    /// <summary>What the employee physically counted at that point in time.</summary>
    public int      CountedQty     { get; set; }
    /// <summary>Missing = CountedQty – StockAtReport.
    /// Positive → perpetual inventory over-reported.
    /// Negative → expiry / theft / damage.</summary>
    public int      Missing        { get; set; }
}
