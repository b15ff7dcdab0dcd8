namespace Rennetor.Shared.Models;

/// <summary>Settings for tax/expense/income recording (bookkeeping compliance).</summary>
public class TaxSettings
{
    /// <summary>
    /// When Enabled is false, Apply returns the amount unchanged with zero tax.
    /// </summary>
    public bool Enabled { get; set; }
    /// <summary>
    /// A percentage, so 18 means 18%, not 0.18.
    /// </summary>
    public decimal SessionRate { get; set; }   // e.g. 18 = 18%
    public TaxMode SessionMode { get; set; } = TaxMode.Excluded;
    public decimal ProductRate { get; set; }
    public TaxMode ProductMode { get; set; } = TaxMode.Excluded;

    /// <summary>
    /// Applies a rate to a gross amount and returns the taxed gross.
    /// Excluded: gross = a × (1 + rate/100).  Included: gross = a (tax is already inside).
    /// </summary>
    public (decimal baseAmount, decimal taxAmount) ApplySession(decimal baseAmount) =>
        Apply(baseAmount, SessionRate, SessionMode);

    public (decimal baseAmount, decimal taxAmount) ApplyProduct(decimal baseAmount) =>
        Apply(baseAmount, ProductRate, ProductMode);

    private (decimal, decimal) Apply(decimal baseAmount, decimal rate, TaxMode mode)
    {
        // Zero or negative rates and amounts also skip tax, so refunds and credits are never
        // taxed.
        if (!Enabled || rate <= 0m || baseAmount <= 0m)
            return (baseAmount, 0m);
        if (mode == TaxMode.Excluded)
        {
            // For example, 10.00 at 18% gives a tax of 1.80 and a gross of 11.80.
            decimal tax = Math.Round(baseAmount * rate / 100m, 2, MidpointRounding.AwayFromZero);
            return (baseAmount + tax, tax);
        }
        // Included: active amount is already the taxed gross
        decimal includedTax = Math.Round(baseAmount * rate / (100m + rate), 2, MidpointRounding.AwayFromZero);
        // In this mode the first tuple item is the gross, not the net.
        return (baseAmount, includedTax);
    }
}
