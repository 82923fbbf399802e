/*
 * Loads gyms from the directory as the Search text changes, waiting DebounceMs before each load
 * and cancelling earlier waits. Every load takes a generation number, so only the newest one fills
 * Gyms and sets Selected, IsLoading and HasLoadError. Enter hands Selected to the auth service and
 * opens the shell. Logout awaits the auth logout and then shows login. Dispose cancels a pending
 * wait.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Models;
using ElmeRo.Core.Navigation;

namespace ElmeRo.Core.ViewModels;

/// <summary>Gym selection after login. The search is debounced; Enter picks the selected gym
/// and opens the shell.</summary>
public sealed partial class GymPickerViewModel : ViewModelBase
{
    private readonly IGymDirectory _gyms;
    private readonly IAuthService _auth;
    private readonly INavigator _navigator;
    private CancellationTokenSource? _searchCts;   // cancels older pending searches
    private int _generation;               // monotonic: a newer load supersedes an older one

    /// <summary>Search debounce in ms.</summary>
    public int DebounceMs { get; set; } = 300;

    public ObservableCollection<Gym> Gyms { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private bool _isLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private bool _hasLoadError;

    [ObservableProperty]
    private string _search = "";

    public GymPickerViewModel(IGymDirectory gyms, IAuthService auth, ILocalizer loc, INavigator navigator) : base(loc)
    {
        _gyms = gyms;
        _auth = auth;
        _navigator = navigator;
    }

    /// <summary>
    /// True only after a load finishes without error and returns no gyms, so an empty list is not
    /// shown during loading or on error.
    /// </summary>
    public bool IsEmpty => !IsLoading && !HasLoadError && Gyms.Count == 0;

    partial void OnSearchChanged(string value)
    {
        // Cancelling stops only the delay; a load already awaiting SearchAsync keeps running and
        // is later discarded by the generation check.
        _searchCts?.Cancel();

        // DebounceMs <= 0 → load immediately.
        if (DebounceMs <= 0)
        {
            _ = LoadAsync();
            return;
        }

        var cts = _searchCts = new CancellationTokenSource();
        _ = DebouncedAsync(cts.Token);
    }

    private async Task DebouncedAsync(CancellationToken ct)
    {
        try { await Task.Delay(DebounceMs, ct); }
        catch (OperationCanceledException) { return; }
        await LoadAsync();
    }

    /// <summary>Loading gym list.</summary>
    public async Task LoadAsync()
    {
        // Example: typing "a" then "ab" gives generations 1 and 2; when result 1 arrives
        // _generation is 2, so it is dropped.
        var generation = ++_generation;
        IsLoading = true;
        HasLoadError = false;
        try
        {
            var found = await _gyms.SearchAsync(Search);
            if (generation != _generation) return;       // superseded by a newer search
            // Remembers the selection by Uuid; if the new list lacks it, Selected becomes null and
            // Enter is disabled.
            var keep = Selected?.Uuid;
            Gyms.Clear();
            foreach (var g in found) Gyms.Add(g);
            Selected = Gyms.FirstOrDefault(g => g.Uuid == keep);  // keeps a still-visible selection
        }
        catch (Exception ex) when (ex is ApiException or OperationCanceledException)
        {
            if (generation != _generation) return;
            Gyms.Clear();
            Selected = null;
            HasLoadError = true;
        }
        finally
        {
            // A superseded load leaves IsLoading alone because the newer load still owns it.
            if (generation == _generation)
            {
                IsLoading = false;
                // Gyms.Count changes raise no IsEmpty notification, so it is raised here.
                OnPropertyChanged(nameof(IsEmpty));
            }
        }
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EnterCommand))]
    private Gym? _selected;

    private bool CanEnter() => Selected is not null;

    [RelayCommand(CanExecute = nameof(CanEnter))]
    private void Enter()
    {
        var gym = Selected;
        // Guards a direct call even though CanEnter already disables the command.
        if (gym is null) return;
        _auth.PickGym(gym);
        _navigator.ShowShell();
    }

    /// <summary>Sign-out: abandon the gym selection → sign-in without a session.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LogoutCommand))]
    private bool _isSigningOut;

    private bool CanLogout() => !IsSigningOut;

    [RelayCommand(CanExecute = nameof(CanLogout))]
    private async Task LogoutAsync()
    {
        IsSigningOut = true;
        try { await _auth.LogoutAsync(CancellationToken.None); }
        finally { IsSigningOut = false; }
        // Reached only if logout succeeds; an exception skips navigation after the finally resets
        // IsSigningOut.
        _navigator.ShowLogin();
    }

    /// <inheritdoc/>
    public override void Dispose()
    {
        // Stops only a pending debounce delay.
        _searchCts?.Cancel();
        base.Dispose();
    }
}
