/*
 * Gives view models change notification: Set writes a backing field and raises PropertyChanged for
 * the calling property only when Equals says the value differs.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Rennetor.Admin.ViewModels
{
    public class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Returns true only when the field actually changed, so a caller can run follow-up work
        /// just on real changes.
        /// </summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (Equals(field, value)) return false;
            field = value; OnPropertyChanged(name); return true;
        }
    }
}
