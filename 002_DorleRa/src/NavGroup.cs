/*
 * Models the navigation menu. NavGroup holds a titled set of NavItem entries and notifies bindings
 * when its flyout opens or closes. Each NavItem carries its required permission and a key that
 * also serves as its icon key.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DorleRa;

public sealed class NavGroup : INotifyPropertyChanged
{
    private bool _isFlyoutOpen;
    public string Title { get; }
    public string Key { get; }
    public string Mark { get; }
    public string IconKey { get; }
    public IReadOnlyCollection<NavItem> Items { get; }
    /// <summary>
    /// The group keyed "general" in any casing, and any empty group, get no flyout and so show no
    /// chevron.
    /// </summary>
    public bool HasFlyout => !Key.Equals("general", StringComparison.OrdinalIgnoreCase) && Items.Count > 0;
    public string ChevronText => HasFlyout ? ">" : "";
    public NavGroup(string title, string key, string mark, IReadOnlyCollection<NavItem> items)
    {
        Title = title;
        Key = key;
        Mark = mark;
        IconKey = key;
        Items = items;
    }
    public bool IsFlyoutOpen
    {
        get => _isFlyoutOpen;
        set
        {
            // Assigning the current value raises no PropertyChanged.
            if (_isFlyoutOpen == value) return;
            _isFlyoutOpen = value;
            OnPropertyChanged();
        }
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

public sealed class NavItem
{
    public string Title { get; }
    public string Key { get; }
    public string Permission { get; }
    public string Mark { get; }
    public string IconKey { get; }
    public NavItem(string title, string key, string permission, string mark)
    {
        Title = title;
        Key = key;
        Permission = permission;
        Mark = mark;
        IconKey = key;
    }
}
