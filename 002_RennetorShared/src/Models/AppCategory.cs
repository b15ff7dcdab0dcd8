/*
 * Describes one app category that can sit under a parent through ParentId, be ordered by SortOrder
 * and be flagged active or for the sidebar.
 */
namespace Rennetor.Shared.Models
{
    public class AppCategory
    {
        public int    Id       { get; set; }
        public string Name     { get; set; } = string.Empty;
        public int?   ParentId { get; set; }
        public int    SortOrder{ get; set; }
        public bool   IsActive { get; set; } = true;
        public bool   IsSidebar { get; set; }

        // Display only
        public string ParentName { get; set; } = string.Empty;
        public override string ToString() => Name;
    }
}
