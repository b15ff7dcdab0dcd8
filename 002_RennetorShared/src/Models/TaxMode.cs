namespace Rennetor.Shared.Models;

/// <summary>How tax is applied to a product's price.</summary>
public enum TaxMode
{
	/// <summary>Tax is added on top of the stated price.</summary>
	Excluded,
	/// <summary>Tax is already embedded in the stated price.</summary>
	Included
}
