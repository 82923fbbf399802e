/*
 * Groups item view models under a fixed key, with a bindable title and visibility.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ElmeRo.Core.ViewModels;

public sealed partial class NavSectionViewModel : ObservableObject
{
    public NavSectionViewModel(string key, IEnumerable<NavItemViewModel> items)
    {
        Key = key;
        // Copies the sequence once, so later changes to the source enumerable are not reflected.
        Items = new ObservableCollection<NavItemViewModel>(items);
    }

    public string Key { get; }

    [ObservableProperty]
    private string _title = "";

    public ObservableCollection<NavItemViewModel> Items { get; }

    [ObservableProperty]
    private bool _isVisible = true;
}
