/*
 * ICommand that passes Execute and CanExecute to the delegates it is given. With no predicate it
 * can always execute.
 */
using System.Windows.Input;

namespace Rennetor.Server.ViewModels
{
    public class RelayCommand(Action<object?> e, Func<object?, bool>? c = null) : ICommand
    {
        public event EventHandler? CanExecuteChanged;
        public bool CanExecute(object? p) => c?.Invoke(p) ?? true;
        public void Execute(object? p) => e(p);
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
