/*
 * Holds paging state copied from page metadata; changing Page or LastPage also notifies CanPrev
 * and CanNext.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ElmeRo.Core.Models;

namespace ElmeRo.Core.ViewModels.Security;

/// <summary>Pager: Page / LastPage / Total with prev/next.</summary>
public sealed partial class Pager : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanPrev), nameof(CanNext))]
    private int _page = 1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanNext))]
    private int _lastPage = 1;

    [ObservableProperty]
    private int _total;

    public bool CanPrev => Page > 1;
    public bool CanNext => Page < LastPage;

    public void Apply(V2PageMeta meta)
    {
        // Clamping to at least 1 means metadata with LastPage 0 and CurrentPage 0 gives page 1 of
        // 1, with CanPrev and CanNext both false.
        LastPage = Math.Max(1, meta.LastPage);
        Page = Math.Max(1, meta.CurrentPage);
        Total = meta.Total;
    }
}
