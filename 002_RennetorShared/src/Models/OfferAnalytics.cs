/*
 * Plain data holders for offer analytics. OfferAnalyticsSummary carries store-wide totals and one
 * OfferPackageAnalytics row per package in Packages. MemberOfferLog records a single action on a
 * member's offer. None of these types has logic; whoever builds them sets every value.
 */
namespace Rennetor.Shared.Models;

/// <summary>Analytics row for one offer package, used in the Analytics panel.</summary>
public class OfferPackageAnalytics
{
    public int       Id              { get; set; }
    public string    Name            { get; set; } = "";
    public OfferType Type            { get; set; }
    public decimal   Price           { get; set; }
    public int       SoldCount       { get; set; }          // total assigned
    public int       MaxSoldCount    { get; set; }
    public decimal   Revenue         { get; set; }          // Price × SoldCount (non-void)
    /// <summary>
    /// ActiveCount, ConsumedCount, VoidedCount and ExpiredCount are independent settable counts,
    /// and nothing here forces them to add up to SoldCount.
    /// </summary>
    public int       ActiveCount     { get; set; }
    public int       ConsumedCount   { get; set; }
    public int       VoidedCount     { get; set; }
    public int       ExpiredCount    { get; set; }
}

/// <summary>Aggregate analytics returned by the analytics request.</summary>
public class OfferAnalyticsSummary
{
    public int           TotalOffersSold         { get; set; }
    public decimal       TotalRevenue            { get; set; }
    public decimal       TotalBonusOutstanding   { get; set; }
    public decimal       TotalDiscountApplied    { get; set; }
    public decimal       TotalBonusUsedInSessions { get; set; }
    public int           PendingGiftRequests     { get; set; }
    /// <summary>
    /// This starts as an empty list, so a summary with no packages enumerates as empty rather than
    /// null.
    /// </summary>
    public List<OfferPackageAnalytics> Packages  { get; set; } = new();
}

/// <summary>One entry in the offer activity log.</summary>
public class MemberOfferLog
{
    public int      Id             { get; set; }
    public int      MemberOfferId  { get; set; }
    public int      MemberId       { get; set; }
    public string   Action         { get; set; } = "";
    public decimal  Amount         { get; set; }
    public string   Note           { get; set; } = "";
    public DateTime CreatedAt      { get; set; }
}
