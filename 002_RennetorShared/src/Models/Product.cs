/*
 * Product catalog record with sale and cost price, group and category fields, stock-tracking
 * values and admin/client visibility flags. Its only logic is ToString.
 */
namespace Rennetor.Shared.Models;

public class Product
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public decimal CostPrice { get; set; }
    public int? GroupId { get; set; }
    // Multiple categories per product (comma-separated IDs)
    public string CategoryIds { get; set; } = "";
    public string Category { get; set; } = string.Empty;
    public string CategoryName { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
    public int Stock { get; set; }
    public bool TrackStock { get; set; } = true;
    public bool IsActive { get; set; } = true;
    public string ImagePath { get; set; } = "";
    public int LastReportedStock { get; set; }
    public int Delta { get; set; }

    // Visibility & Capabilities
    public bool ShowInAdmin { get; set; } = true;
    public bool ShowInClient { get; set; } = true;

    /// <summary>
    /// Returning Name lets list and combo controls that display the object itself show the product
    /// name.
    /// </summary>
    public override string ToString() => Name;
}
