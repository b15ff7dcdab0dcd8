namespace Rennetor.Shared.Models;

/// <summary>One quick-fill amount button for the Payment/Cost panel.</summary>
public class TimeCreditPreset
{
    /// <summary>
    /// Label is display text only; Amount holds the value that is actually used.
    /// </summary>
    public string  Label  { get; set; } = "";  // e.g. "$5"
    public decimal Amount { get; set; }         // e.g. 5.00
}
