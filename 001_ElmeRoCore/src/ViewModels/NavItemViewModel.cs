/*
 * Wraps a navigation entry: its key, icon and flags read straight through to the NavItem, while
 * label, selection and visibility are bindable state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ElmeRo.Core.Navigation;

namespace ElmeRo.Core.ViewModels;

public sealed partial class NavItemViewModel : ObservableObject
{
    public NavItemViewModel(NavItem item)
    {
        Item = item;
    }

    public NavItem Item { get; }
    public string Key => Item.Key;

    /// <summary>
    /// Starts empty and is not derived from Item; it is assigned from outside.
    /// </summary>
    [ObservableProperty]
    private string _label = "";

    public string? Icon => Item.Icon;
    public bool IsImplemented => Item.Implemented;
    public bool IsV2Only => Item.RequiresV2;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _isVisible = true;
}
