/*
 * A bindable row for one permission code: Code and Description are fixed at construction.
 * IsChecked and IsEnabled raise PropertyChanged only when their value actually changes, so
 * repeated assignments of the same value notify nobody.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GarviLio.Pro.Core.Users;

public sealed class PermissionOption(
    string code,
    string description) : INotifyPropertyChanged
{
    private bool _isChecked;

    public string Code { get; } = code;

    public string Description { get; } = description;

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            if (_isChecked == value)
            {
                return;
            }

            _isChecked = value;
            OnPropertyChanged();
        }
    }

    private bool _isEnabled = true;

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            if (_isEnabled == value)
            {
                return;
            }

            _isEnabled = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName supplies the calling property's name, so the setters pass no argument.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(
            this,
            new PropertyChangedEventArgs(propertyName));
    }
}
