using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RetailManager.Desktop;

/// <summary>
/// Base of the view models: Set stores a changed value and raises PropertyChanged for it;
/// RaiseAll raises it with an empty name, which bindings read as every property changed.
/// </summary>
public abstract class Bindable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    protected void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    protected void RaiseAll() => Raise("");
}
