/*
 * Wraps an action as an ICommand that can always run; adding a CanExecuteChanged handler does
 * nothing.
 */
using System;
using System.Windows.Input;

namespace Neo.Ui;

/// <summary>Ein Button-Befehl, der eine Aktion ausführt.</summary>
public sealed class RelayCommand(Action run) : ICommand
{
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => run();
}
