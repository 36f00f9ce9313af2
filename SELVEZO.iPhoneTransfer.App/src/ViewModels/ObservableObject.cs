/*
 * Base for view models that raise property change notifications. Set assigns and notifies only
 * when the default equality comparer sees a different value, and returns whether it changed. Raise
 * notifies unconditionally.
 */
using System.Runtime.CompilerServices;

namespace SELVEZO.iPhoneTransfer.App.ViewModels;

public abstract class ObservableObject : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    { if (EqualityComparer<T>.Default.Equals(field, value)) return false; field = value; PropertyChanged?.Invoke(this, new(name)); return true; }
    protected void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
}
