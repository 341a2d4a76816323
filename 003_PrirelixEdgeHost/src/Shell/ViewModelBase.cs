/*
 * Supplies INotifyPropertyChanged for the shell's view models, with CallerMemberName filling in
 * the calling property's name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Prirelix.Edge.Host.Shell;

public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // The check uses the type's default equality: records compare by value and lists by
        // reference, so assigning a new list always raises the event.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }

    protected void RaisePropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
