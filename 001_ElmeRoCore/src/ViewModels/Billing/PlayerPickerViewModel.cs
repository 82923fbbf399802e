/*
 * Drives a searchable player list over IBillingApi. Text changes start debounced searches, and
 * each new search cancels the previous one through the shared token source. Results replace
 * Options, with the current selection pinned at the top. IsLoading, IsEmpty and Failed expose the
 * state of the search, and SelectionChanged forwards each change of selection.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ElmeRo.Core.Api;

namespace ElmeRo.Core.ViewModels.Billing;

/// <summary>
/// A searchable player select: suggests the open billing players,
/// debounced as the user types, with an existing player pinned first.
/// </summary>
public sealed partial class PlayerPickerViewModel : ObservableObject, IDisposable
{
    private readonly IBillingApi _api;
    private readonly bool _v2;
    /// <summary>
    /// Token of the most recent search; it is replaced on each call, which lets an older search
    /// tell that it was superseded.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set after the first applied result, so that later EnsureLoadedAsync calls stop issuing the
    /// initial empty search.
    /// </summary>
    private bool _loaded;

    public PlayerPickerViewModel(IBillingApi api, bool v2, TimeSpan? delay = null)
    {
        _api = api;
        _v2 = v2;
        Delay = delay ?? TimeSpan.FromMilliseconds(400);
    }

    public ObservableCollection<PickerOption> Options { get; } = new();

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    private PickerOption? _selected;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isEmpty;

    [ObservableProperty]
    private bool _failed;

    public TimeSpan Delay { get; }

    public event EventHandler? SelectionChanged;

    /// <summary>
    /// Loads the suggestions the first time the sheet opens.
    /// </summary>
    public Task EnsureLoadedAsync() => _loaded ? Task.CompletedTask : SearchAsync("", debounce: false);

    /// <summary>
    /// Searches, debounced while typing; a search cancels the previous one.
    /// </summary>
    public async Task SearchAsync(string? text, bool debounce)
    {
        // Cancelling before replacing the token keeps a slower, earlier search from overwriting
        // newer results.
        _cts?.Cancel();
        var cts = _cts = new CancellationTokenSource();

        try
        {
            if (debounce && Delay > TimeSpan.Zero)
            {
                await Task.Delay(Delay, cts.Token);
            }

            IsLoading = true;
            Failed = false;
            var players = await _api.SearchPlayersAsync(text ?? "", _v2, cts.Token);

            // Results that arrive after a newer search has started are dropped.
            if (cts.IsCancellationRequested)
            {
                return;
            }

            _loaded = true;
            var keep = Selected;
            Options.Clear();
            foreach (var p in players)
            {
                Options.Add(PickerOption.Player(p));
            }

            // Re-inserts the selection when the new results leave it out, so the picker can still
            // display it.
            if (keep is not null && Options.All(o => o.Id != keep.Id))
            {
                Options.Insert(0, keep);
            }

            IsEmpty = Options.Count == 0;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            if (!cts.IsCancellationRequested)
            {
                Failed = true;
            }
        }
        finally
        {
            // Only the newest search clears IsLoading, because a superseded search that finishes
            // late would otherwise hide the spinner of the search still running.
            if (ReferenceEquals(_cts, cts))
            {
                IsLoading = false;
            }
        }
    }

    partial void OnSearchTextChanged(string value)
    {
        // Skips searching when the text was just set to a chosen or listed label, for example
        // after an option was picked.
        if ((Selected is not null && value == Selected.Label) || Options.Any(o => o.Label == value))
        {
            return;
        }

        _ = SearchAsync(value, debounce: true);
    }

    partial void OnSelectedChanged(PickerOption? value) => SelectionChanged?.Invoke(this, EventArgs.Empty);

    public void Dispose() => _cts?.Cancel();
}
