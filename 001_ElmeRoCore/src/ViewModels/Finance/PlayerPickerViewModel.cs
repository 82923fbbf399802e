using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ElmeRo.Core.Api;
using ElmeRo.Core.Models;

namespace ElmeRo.Core.ViewModels.Finance;

/// <summary>
/// The shared "pick a user" field.
/// <para>
/// It's two pieces of state wearing one control: <see cref="SearchText"/> is what the user is typing,
/// <see cref="Selected"/> is the committed player, and <c>SelectedId</c> is what a screen should key
/// on, NOT the text. Typing fires the debounced search and clears the selection unless the text
/// still equals the selected player's name; choosing a player writes its name into the box without
/// starting a search.
/// </para>
/// <para>
/// The debounce is injectable so tests can drive it.
/// </para>
/// </summary>
public sealed partial class PlayerPickerViewModel : ObservableObject
{
    private readonly IFinanceApi _api;
    private readonly TimeSpan _debounce;
    private CancellationTokenSource? _cts;
    private bool _picking;

    /// <summary>One observable collection whose contents are swapped in place on every search.</summary>
    public ObservableCollection<PlayerRef> Options { get; } = [];

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedId))]
    private PlayerRef? _selected;

    public int? SelectedId => Selected?.Id;

    // Observable so views can tell "still loading" from "nothing there".
    [ObservableProperty]
    private bool _isSearching;

    [ObservableProperty]
    private bool _noMatches;

    public event EventHandler? SelectionChanged;

    public PlayerPickerViewModel(IFinanceApi api, TimeSpan? debounce = null)
    {
        _api = api;
        _debounce = debounce ?? TimeSpan.FromMilliseconds(300);
    }

    /// <summary>
    /// Searches players for the current <see cref="SearchText"/>, after the debounce unless
    /// <paramref name="immediate"/> is set. A newer call cancels an older one.
    /// </summary>
    public async Task SearchAsync(bool immediate = false)
    {
        _cts?.Cancel();
        // The local copy lets this call tell later whether it is still the newest one after a
        // newer call replaces the field.
        var cts = _cts = new CancellationTokenSource();
        try
        {
            if (!immediate && _debounce > TimeSpan.Zero)
            {
                await Task.Delay(_debounce, cts.Token);
            }
            IsSearching = true;
            var results = await _api.SearchPlayersAsync(SearchText, cts.Token);
            // A newer search may have started while this one awaited; its results win, so these
            // are thrown away.
            if (cts.IsCancellationRequested)
            {
                return;
            }
            // Swap the collection's CONTENTS in place (keeping the Selected row) so views bound to
            // this collection keep seeing the same instance.
            var keep = Selected;
            // Walk backwards so RemoveAt doesn't shift indices still to be visited; only the
            // selected instance survives.
            for (var i = Options.Count - 1; i >= 0; i--)
            {
                if (!ReferenceEquals(Options[i], keep))
                {
                    Options.RemoveAt(i);
                }
            }
            foreach (var r in results)
            {
                // Skip the result with the selected player's Id, because that row is already kept
                // and would otherwise appear twice.
                if (keep == null || r.Id != keep.Id)
                {
                    Options.Add(r);
                }
            }
            // Counts the kept selected row too, so a selection alone means NoMatches stays false.
            NoMatches = Options.Count == 0;
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            // Search failures happen mid-typing; they are swallowed and the options stay as they were.
        }
        finally
        {
            // This call only reports idle if it is still the latest; a superseded one stays busy, so
            // the spinner doesn't flash off between the debounce and the final search's first tick.
            if (ReferenceEquals(_cts, cts))
            {
                IsSearching = false;
            }
        }
    }

    /// <summary>
    /// Preselects a player, adding it to the options first if it isn't there yet.
    /// </summary>
    public void Preset(PlayerRef player)
    {
        // Match on Id rather than reference, so an equal player from an earlier search isn't added
        // a second time.
        if (Options.All(p => p.Id != player.Id))
        {
            Options.Insert(0, player);
        }
        Selected = player;
    }

    public void Clear()
    {
        _cts?.Cancel();
        // The flag stops the two writes below from triggering OnSearchTextChanged and starting a
        // new search.
        _picking = true;
        Selected = null;
        SearchText = "";
        _picking = false;
        // Set directly because the cancelled search still owns the token, so its finally block
        // won't clear this.
        IsSearching = false;
    }

    // The ObservablePropertyGenerator's partial hooks, written out so the box behaviour is in one
    // readable place.

    partial void OnSearchTextChanged(string value)
    {
        if (_picking)
        {
            return;
        }
        if (Selected != null)
        {
            // Typing that still matches the chosen name, such as the echo from OnSelectedChanged,
            // keeps the selection.
            if (value == (Selected.Name ?? ""))
            {
                return;
            }
            Selected = null;
        }
        _ = SearchAsync();
    }

    partial void OnSelectedChanged(PlayerRef? value)
    {
        if (value != null)
        {
            _picking = true;
            // Writing the name back while _picking is set fills the box without clearing the
            // selection or searching.
            SearchText = value.Name ?? "";
            _picking = false;
        }
        // Raised for both selecting and clearing, including the clear caused by typing.
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }
}
