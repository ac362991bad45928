using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SysSignInspectorPro.Helpers;

/// <summary>
/// Base of every bindable model and the view model. It has no public members of its own, so the
/// JSON-serialized models carry nothing extra.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Assigns and raises PropertyChanged only when the value differs; the false return tells
    /// callers that nothing changed, so they can skip their follow-up work.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
