/*
 * SetProperty writes the field and raises PropertyChanged only when EqualityComparer<T>.Default
 * reports a different value, and returns whether it changed; OnPropertyChanged raises
 * unconditionally. Both take the property name from the caller.
 */
namespace DorraTra.Core.Mvvm;

/// <summary>
/// INotifyPropertyChanged + SetProperty 헬퍼.
/// </summary>
public abstract class ObservableObject : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return false;
        // The field is assigned before the event, so handlers reading the property see the new
        // value.
        field = value;
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        return true;
    }

    public void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
}
