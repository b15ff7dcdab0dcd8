/*
 * Wraps delegates as WPF commands. RelayCommand runs a synchronous action, gated by an optional
 * predicate. AsyncRelayCommand awaits a task and reports itself disabled while that task is in
 * flight. It raises CanExecuteChanged at the start and at the end so bound controls query it
 * again.
 */
using System;
using System.Windows.Input;
using System.Threading.Tasks;

namespace Rennetor.Admin.ViewModels
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object?> _execute;
        private readonly Func<object?, bool>? _canExecute;
        public event EventHandler? CanExecuteChanged;
        public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
        { _execute = execute; _canExecute = canExecute; }
        /// <summary>
        /// With no predicate the command is always enabled.
        /// </summary>
        public bool CanExecute(object? p) => _canExecute?.Invoke(p) ?? true;
        public void Execute(object? p) => _execute(p);
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    /// Async command that prevents double-click: re-clicking while in flight is ignored.
    public class AsyncRelayCommand : ICommand
    {
        private readonly Func<object?, Task> _execute;
        private readonly Func<object?, bool>? _canExecute;
        private bool _isExecuting;

        public event EventHandler? CanExecuteChanged;

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

        public AsyncRelayCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public bool CanExecute(object? p) =>
            !_isExecuting && (_canExecute?.Invoke(p) ?? true);

        /// <summary>
        /// async void because ICommand.Execute returns void; the catch below keeps a failing task
        /// from surfacing as an unhandled exception on the dispatcher.
        /// </summary>
        public async void Execute(object? p)
        {
            // The flag is set before the first await, so a control that checks CanExecute sees
            // false for the whole time the task runs.
            _isExecuting = true;
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            try
            {
                await _execute(p);
            }
            catch (Exception)
            {
                // Caller's responsibility — view-level try/catch should have wrapped
                // the leaf action already; this guard prevents async-void crashes.
            }
            finally
            {
                // Reset in finally, so the command is enabled again even when the task throws.
                _isExecuting = false;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
