using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Training;

namespace ElmeRo.Core.ViewModels.Training;

/// <summary>One row in a picker: either a library entry or a user.</summary>
/// <remarks>
/// A user is a person, not a library entry, so it gets its own id/label projection. ToString is what the
/// search box displays.
/// </remarks>
public sealed class OptionItem(int id, string label, string? detail = null, string? imageUrl = null)
{
    public int Id { get; } = id;

    public string Label { get; } = label;

    public string? Detail { get; } = detail;

    public string? ImageUrl { get; } = imageUrl;

    public override string ToString() => Label;

    /// <summary>
    /// A blank name falls back to "#" and the id, e.g. id 42 shows as "#42", so a row is never
    /// empty.
    /// </summary>
    public static string NameOf(LibraryItem item) =>
        string.IsNullOrWhiteSpace(item.Name) ? "#" + item.Id.ToString(CultureInfo.InvariantCulture) : item.Name;

    public static OptionItem From(LibraryItem item) => new(item.Id, NameOf(item), null, item.ImageUrl);

    public static OptionItem From(MiniUser u) =>
        new(u.Id, string.IsNullOrWhiteSpace(u.Name) ? "#" + u.Id.ToString(CultureInfo.InvariantCulture) : u.Name, u.Phone, u.ImageUrl);
}

/// <summary>
/// Searches the users on the server and holds what has been picked, either a single player or several.
/// Nothing here is client-side filtering. Every change of the text issues a request, and the newest call
/// wins; an older response that lands late is dropped rather than shown for text that is no longer in the box.
/// </summary>
public sealed partial class PlayerPickerViewModel : ObservableObject
{
    readonly CourseService _service;

    CancellationTokenSource? _cts;

    public PlayerPickerViewModel(CourseService service, bool multiple, int max = 1, OptionItem? initial = null)
    {
        _service = service;
        IsMultiple = multiple;
        Max = max;
        _selected = initial;
        if (initial is not null) Results.Add(initial); // so a single picker's current pick is in the list it opens with
    }

    /// <summary>The hits from the server. Not filtered here. What comes back is all there is.</summary>
    public ObservableCollection<OptionItem> Results { get; } = [];

    public ObservableCollection<OptionItem> Picked { get; } = [];

    public bool IsMultiple { get; }

    public int Max { get; }

    /// <summary>
    /// With max 0 or less the picker is full from the start and Pick adds nothing.
    /// </summary>
    public bool IsFull => Picked.Count >= Max;

    /// <summary>Raised after a pick or an unpick, so the host can keep the field it writes into in step.</summary>
    public event EventHandler? PickedChanged;

    [ObservableProperty]
    private string _searchText = ""; // never null

    [ObservableProperty]
    private OptionItem? _selected;

    [ObservableProperty]
    private bool _isSearching;

    [ObservableProperty]
    private bool _noResults;

    /// <summary>Each change of the text starts a new search; the task is not awaited here.</summary>
    partial void OnSearchTextChanged(string value) => _ = SearchAsync();

    [RelayCommand]
    public async Task SearchAsync()
    {
        // Cancelling the previous source makes any older search still in flight drop its result,
        // because it checks its own token, not the field.
        _cts?.Cancel();
        // Keep a local copy: a newer call replaces _cts, so each call decides with its own source
        // whether it is still current.
        var cts = _cts = new CancellationTokenSource();
        IsSearching = true;
        try
        {
            IReadOnlyList<MiniUser> found;
            try
            {
                found = await _service.SearchPlayersAsync(SearchText, cts.Token);
                // A newer search started while this one awaited, so its results belong to text no
                // longer in the box.
                if (cts.IsCancellationRequested) return;

                // A single picker keeps its current pick in the list and highlighted.
                var keep = IsMultiple ? null : Selected;
                Results.Clear();
                foreach (var u in found) Results.Add(OptionItem.From(u));
                if (keep is not null && Results.All(r => r.Id != keep.Id)) Results.Insert(0, keep);
                // Re-point Selected at the instance now in Results, so the list highlights it; the
                // insert above guarantees First finds one.
                if (keep is not null) Selected = Results.First(r => r.Id == keep.Id);
                NoResults = Results.Count == 0;
            }
            catch (OperationCanceledException) { return; }
            catch (Exception) when (!cts.IsCancellationRequested)
            {
                NoResults = Results.Count == 0;
            }
        }
        finally
        {
            // Only the newest search may clear the busy flag; an older one finishing late would
            // otherwise hide the spinner of the one still running.
            if (ReferenceEquals(cts, _cts)) IsSearching = false;
        }
    }

    [RelayCommand]
    public void Pick(OptionItem? option)
    {
        // Duplicates by Id and picks beyond Max are ignored without notice, and no event is raised
        // for them.
        if (option is null || Picked.Any(p => p.Id == option.Id) || IsFull) return;
        Picked.Add(option);
        // IsFull is computed from Picked, so it raises no change of its own.
        OnPropertyChanged(nameof(IsFull));
        PickedChanged?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    void Unpick(OptionItem? option)
    {
        if (option is null) return;
        var hit = Picked.FirstOrDefault(p => p.Id == option.Id);
        if (hit is null) return;
        Picked.Remove(hit);
        OnPropertyChanged(nameof(IsFull));
        PickedChanged?.Invoke(this, EventArgs.Empty);
    }
}
