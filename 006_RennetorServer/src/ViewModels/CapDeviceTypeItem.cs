using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Rennetor.Server.ViewModels
{
    /// <summary>
    /// Check-box row of the daily-cap editor for one device type; Id is the device type's row id,
    /// the id a cap stores in DeviceTypeIds.
    /// </summary>
    public class CapDeviceTypeItem : INotifyPropertyChanged
    {
        private bool _isSelected;
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Notify([CallerMemberName] string? p = null) => PropertyChanged?.Invoke(this, new(p));

        public int Id { get; init; }
        public string Name { get; init; } = "";

        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; Notify(nameof(IsSelected)); }
        }
    }
}
