/*
 * Holds a small ICommand that forwards to delegates, plus the client settings object with its
 * default values.
 */
using System;
using System.Windows.Input;
using Rennetor.Shared.Models;

namespace Rennetor.Client.ViewModels;

public class RelayCommand : ICommand
{
    private readonly Action<object?> _e;
    private readonly Func<object?, bool>? _c;
    public event EventHandler? CanExecuteChanged;
    public RelayCommand(Action<object?> e, Func<object?, bool>? c = null) { _e = e; _c = c; }
    /// <summary>
    /// With no predicate given, the command reports that it can always run.
    /// </summary>
    public bool CanExecute(object? p) => _c?.Invoke(p) ?? true;
    public void Execute(object? p) => _e(p);
    /// <summary>
    /// Callers must call this themselves; nothing here raises it when the predicate's answer
    /// changes.
    /// </summary>
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

public class ClientConfig
{
    public string ServerHost { get; set; } = "127.0.0.1";
    public int ServerPort { get; set; } = 7000;
    public string AutoLoginUsername { get; set; } = "";
    public string AutoLoginPassword { get; set; } = "";
    public string PinnedServerThumbprint { get; set; } = "";
    public bool ResolutionOverride { get; set; } = false;
    public int ResolutionWidth { get; set; } = 0;
    public int ResolutionHeight { get; set; } = 0;
    public int RefreshRate { get; set; } = 0;
    public int ComputerNumber { get; set; } = 1;
}
