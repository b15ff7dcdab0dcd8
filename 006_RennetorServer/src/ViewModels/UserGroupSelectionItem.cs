using Rennetor.Shared.Models;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Rennetor.Server.ViewModels
{
    /// <summary>
    /// Check-box row for one member group; IsSelected raises change notice on every set, even when
    /// the value is the same.
    /// </summary>
    public class UserGroupSelectionItem(UserGroup group, bool selected = false) : INotifyPropertyChanged
    {
        public UserGroup Group { get; } = group;
        private bool _isSelected = selected;
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Notify([CallerMemberName] string? p = null) => PropertyChanged?.Invoke(this, new(p));

        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; Notify(nameof(IsSelected)); }
        }
    }
}
