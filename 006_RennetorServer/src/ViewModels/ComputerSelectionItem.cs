/*
 * Tree nodes for app categories and product groups, each with its own collection of child nodes,
 * plus a checkbox row for a numbered, named computer. Name and IsSidebar read through to the
 * wrapped model on every access.
 */
using Rennetor.Shared.Models;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Rennetor.Server.ViewModels
{
    public class AppCategoryNode(AppCategory category)
    {
        /// <summary>
        /// Assigning a new Category raises no change notification, so bindings to Name or IsSidebar
        /// are not told.
        /// </summary>
        public AppCategory Category { get; set; } = category;
        public ObservableCollection<AppCategoryNode> Children { get; } = new();
        public string Name => Category.Name;
        public bool IsSidebar => Category.IsSidebar;
    }

    public class ProductCategoryNode(ProductGroup group)
    {
        public ProductGroup Group { get; set; } = group;
        public ObservableCollection<ProductCategoryNode> Children { get; } = new();
        public string Name => Group.Name;
    }

    public class ComputerSelectionItem(int number, string name, bool selected = false) : INotifyPropertyChanged
    {
        public int Number { get; } = number;
        public string Name { get; } = name;
        private bool _isSelected = selected;

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Notify([CallerMemberName] string? p = null) => PropertyChanged?.Invoke(this, new(p));

        public bool IsSelected
        {
            get => _isSelected;
            // The event is raised on every assignment, including repeats of the current value.
            set { _isSelected = value; Notify(nameof(IsSelected)); }
        }
    }
}
