/*
 * Base for bindable view models: SetProperty stores a changed value and raises PropertyChanged
 * with the calling property's name.
 */
namespace EmailJanitor.Desktop.ViewModels;

using System.ComponentModel;
using System.Runtime.CompilerServices;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values, by the default comparer, return false and raise nothing, so callers can
        // raise dependent notifications only when it returns true.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged(string? propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
