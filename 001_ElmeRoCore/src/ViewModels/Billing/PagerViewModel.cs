/*
 * Holds paging state for a list and turns it into a localized "from – to of total" caption, plus
 * the flags that enable the previous and next commands. Apply copies a backend page into the
 * counters, and each change notifies its dependent properties. The commands step Page and then
 * await the reload callback given at construction. Refresh re-raises the properties built from the
 * localizer.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Models;
using ElmeRo.Core.Overview;

namespace ElmeRo.Core.ViewModels.Billing;

/// <summary>
/// Карусель страниц списка: «‹ Назад" · "1 — 25 из 482" · "Дальше ›».
/// Стрелки рисуются парными шевронами по направлению языка.
/// </summary>
public sealed partial class PagerViewModel(ILocalizer loc, Func<Task> reload, int perPage = 25)
    : ObservableObject
{
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Text)),
     NotifyPropertyChangedFor(nameof(CanPrevious)), NotifyPropertyChangedFor(nameof(CanNext)),
     NotifyCanExecuteChangedFor(nameof(PreviousCommand)),
     NotifyCanExecuteChangedFor(nameof(NextCommand))] private int _page = 1;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Text))] private int _perPage = perPage;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Text)),
     NotifyPropertyChangedFor(nameof(CanNext)), NotifyPropertyChangedFor(nameof(IsVisible)),
     NotifyCanExecuteChangedFor(nameof(NextCommand))] private int _total;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanNext)),
     NotifyPropertyChangedFor(nameof(IsVisible)),
     NotifyCanExecuteChangedFor(nameof(NextCommand))] private int _lastPage = 1;

    [ObservableProperty] private int _rowsOnPage;

    partial void OnRowsOnPageChanged(int value) => OnPropertyChanged(nameof(Text));

    public bool CanPrevious => Page > 1;
    public bool CanNext => Page < LastPage;
    public bool IsVisible => Total > 0;
    public string PreviousIcon => loc.IsRightToLeft ? "ChevronRight24" : "ChevronLeft24";
    public string NextIcon => loc.IsRightToLeft ? "ChevronLeft24" : "ChevronRight24";

    public string Text
    {
        get
        {
            if (Total == 0) return "";
            var from = (Page - 1) * PerPage + 1;
            // Max(RowsOnPage, 1) keeps to at or above from on an empty page; for example, Page 3,
            // PerPage 25, RowsOnPage 7 and Total 57 give from 51 and to 57.
            var to = Math.Min(Total, from + Math.Max(RowsOnPage, 1) - 1);
            return loc.Format("Common_PaginationText", Formatters.Number(from), Formatters.Number(to), Formatters.Number(Total));
        }
    }

    /// <summary>Подстановка страницы из ответа бэкенда: счётчики и стрелки разом.</summary>
    public void Apply<T>(PageOf<T> page)
    {
        Page = page.Page;
        // A PerPage of zero or less from the backend is ignored, and the previous value is kept.
        if (page.PerPage > 0) PerPage = page.PerPage;
        // LastPage is floored at 1, so CanNext stays false when the backend reports zero pages.
        LastPage = Math.Max(1, page.LastPage);
        RowsOnPage = page.Rows.Count;
        Total = page.Total;
    }

    /// <summary>Сброс на первую страницу — при смене сортировки или фильтра.</summary>
    public void Reset() => Page = 1;

    [RelayCommand(CanExecute = nameof(CanPrevious))]
    private async Task PreviousAsync()
    {
        // Page is stepped before the reload callback runs, and the change raises CanExecuteChanged
        // for both commands.
        Page--;
        await reload();
    }

    [RelayCommand(CanExecute = nameof(CanNext))]
    private async Task NextAsync()
    {
        Page++;
        await reload();
    }

    public void Refresh()
    {
        // These getters read the localizer, which raises no change notification of its own.
        OnPropertyChanged(nameof(Text));
        OnPropertyChanged(nameof(PreviousIcon));
        OnPropertyChanged(nameof(NextIcon));
    }
}
