namespace Rennetor.Admin.ViewModels;

/// <summary>The two steps of the Reports page.</summary>
public enum ReportsStep
{
    Configure,
    Result
}

/// <summary>The sections a generated financial report may include.</summary>
[Flags]
public enum ReportSections
{
    None                   = 0,
    SummaryCards           = 1 << 0,
    SessionTypeBreakdown   = 1 << 1,
    PaymentMethodBreakdown = 1 << 2,
    SessionDetails         = 1 << 3,
    ProductsSold           = 1 << 4,
    BalanceTransactions    = 1 << 5,
    TimeCredits            = 1 << 6,
    Offers                 = 1 << 7,
    All = SummaryCards | SessionTypeBreakdown | PaymentMethodBreakdown | SessionDetails
        | ProductsSold | BalanceTransactions | TimeCredits | Offers
}

/// <summary>The period presets of the Traffic page's top tiles.</summary>
public enum TopTilePeriod
{
    Today,
    Yesterday,
    Last7Days,
    Last30Days
}
