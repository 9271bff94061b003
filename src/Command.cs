using System.Windows.Input;

namespace RetailManager.Desktop;

/// <summary>
/// An ICommand that runs an action; it can always execute.
/// </summary>
public sealed class Command(Action execute) : ICommand
{
    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => execute();
}
