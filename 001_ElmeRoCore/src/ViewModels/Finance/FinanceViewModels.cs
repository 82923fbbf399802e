using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ElmeRo.Core.Api;
using ElmeRo.Core.Finance;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Models;

namespace ElmeRo.Core.ViewModels.Finance;

/// <summary>
/// The add hand pay / pay a debt form: either with the player and debt pickers,
/// or for one fixed debt handed to it.
/// </summary>
public sealed partial class HandPayFormViewModel : FinanceFormViewModel
{
    private readonly IFinanceApi _api;
    private readonly Debt? _fixed;
    private CancellationTokenSource? _debtsCts;

    public HandPayFormViewModel(
        IFinanceApi api, ILocalizer loc, Debt? fixedDebt,
        Func<string, Task> onSaved, Action onCancel, TimeSpan? debounce = null)
        : base(loc, onSaved, onCancel)
    {
        _api = api;
        _fixed = fixedDebt;

        Player = new PlayerPickerViewModel(api, debounce);
        // Every change of player reloads that player's debts; the task is discarded, so load
        // errors surface only through DebtError.
        Player.SelectionChanged += (_, _) => _ = LoadOpenDebtsAsync();
    }

    /// <summary>Reached from a debt row's "Pay" action, so the debt is fixed.</summary>
    public bool IsFixed => _fixed is not null;
    public bool IsFree => !IsFixed;

    public override string Title => IsFixed ? Loc["Fin_Pays_PayTitle"] : Loc["Fin_Pays_Add"];

    public PlayerPickerViewModel Player { get; }

    /// <summary>The fixed player line, shown instead of the picker.</summary>
    public string FixedPlayerName => _fixed?.Player?.Name
                                     ?? (_fixed?.PlayerId is { } id ? "#" + id : "");

    /// <summary>The fixed Debt line, shown instead of the picker.</summary>
    public string FixedDebtText => _fixed is null
        ? ""
        : !string.IsNullOrWhiteSpace(_fixed.Details) ? _fixed.Details! : "#" + _fixed.Id;

    public ObservableCollection<DebtOption> DebtOptions { get; } = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Remaining))]
    [NotifyPropertyChangedFor(nameof(RemainingText))]
    [NotifyPropertyChangedFor(nameof(HasRemaining))]
    private DebtOption? _selectedDebt;

    [ObservableProperty] private bool _isLoadingDebts;
    [ObservableProperty] private bool _noOpenDebts;

    /// <summary>The amount cannot exceed what is owed, so the form shows it.</summary>
    public decimal? Remaining =>
        _fixed is not null ? DebtMath.Remaining(_fixed) : SelectedDebt?.Remaining;

    public string RemainingText => Remaining is { } r ? Overview.Formatters.Money(r, Loc) : "";

    /// <summary>Whether there is a remaining amount to show.</summary>
    public bool HasRemaining => Remaining is not null;

    /// <summary>
    /// A fixed debt may carry only the nested player, so its id is taken from there when PlayerId
    /// is null.
    /// </summary>
    private int? PlayerId => _fixed is not null
        ? _fixed.PlayerId ?? _fixed.Player?.Id
        : Player.SelectedId;

    private int? DebtId => _fixed?.Id ?? SelectedDebt?.Id;

    /// <summary>The selected player's debts still open, so a payment has one to go to.</summary>
    public async Task LoadOpenDebtsAsync()
    {
        // Cancel the previous load so a slow reply for an earlier player cannot fill the list for
        // the new one.
        _debtsCts?.Cancel();
        var cts = _debtsCts = new CancellationTokenSource();

        // Clear the list and selection before any await, so a debt of the old player can never
        // stay selected.
        DebtOptions.Clear();
        SelectedDebt = null;
        NoOpenDebts = false;
        DebtError = null;

        // With no player selected the list stays empty and nothing loads.
        if (Player.SelectedId is not { } playerId)
        {
            IsLoadingDebts = false;
            return;
        }

        IsLoadingDebts = true;
        try
        {
            var debts = await _api.GetOpenDebtsOfAsync(playerId, cts.Token);
            // A newer load started while this one waited; its results would be stale, so they are
            // dropped.
            if (cts.IsCancellationRequested)
                return;

            // Debts with nothing left, or a negative remainder, are left out, so every option can
            // take a payment above zero.
            foreach (var d in debts.Where(d => DebtMath.Remaining(d) > 0))
            {
                var name = string.IsNullOrWhiteSpace(d.Details) ? "#" + d.Id : d.Details!;
                DebtOptions.Add(new DebtOption(d.Id,
                    name + " — " + Overview.Formatters.Money(DebtMath.Remaining(d), Loc),
                    DebtMath.Remaining(d)));
            }

            // True only after a finished load, so the empty-list notice never shows while loading
            // or before a player is chosen.
            NoOpenDebts = DebtOptions.Count == 0;

            // One open debt is the common case; offering a choice of one helps nobody.
            if (DebtOptions.Count == 1)
                SelectedDebt = DebtOptions[0];
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            DebtError = FinanceErrors.ForLoad(ex, Loc);
        }
        finally
        {
            // Only the newest load clears the spinner; a cancelled older load must not hide it
            // while a newer one runs.
            if (ReferenceEquals(_debtsCts, cts))
                IsLoadingDebts = false;
        }
    }

    [ObservableProperty] private string? _playerError;
    [ObservableProperty] private string? _debtError;
    [ObservableProperty]
    private string _amountText = "";
    [ObservableProperty] private string? _amountError;
    [ObservableProperty]
    private string _notes = "";
    [ObservableProperty] private string? _notesError;

    public override bool Validate()
    {
        PlayerError = T(FinanceRules.PayPlayer(PlayerId));
        DebtError = T(FinanceRules.PayDebt(DebtId));
        // The amount is checked against what remains, from the fixed debt or the selected option;
        // with neither, Remaining is null.
        AmountError = T(FinanceRules.PayAmount(AmountText, Remaining));
        NotesError = T(FinanceRules.PayNotes(Notes));
        return PlayerError is null && DebtError is null && AmountError is null && NotesError is null;
    }

    protected override async Task<string> SubmitAsync()
    {
        // Notes go as typed, untrimmed; the null-forgiving reads rely on Validate having passed.
        await _api.CreateHandPayAsync(PlayerId!.Value, DebtId!.Value, Amounts.Parse(AmountText)!.Value, Notes);
        return "Fin_Done_Create";
    }

    protected override bool ApplyServerErrors(Exception ex)
    {
        var player = FinanceErrors.Field(ex, "player_id");
        var debt = FinanceErrors.Field(ex, "debt_id");
        // The server may name the amount "price" or "amount"; server "details" errors map to the
        // Notes field.
        var amount = FinanceErrors.Field(ex, "price", "amount");
        var notes = FinanceErrors.Field(ex, "details");

        if (player is not null) PlayerError = player;
        if (debt is not null) DebtError = debt;
        if (amount is not null) AmountError = amount;
        if (notes is not null) NotesError = notes;

        return player is not null || debt is not null || amount is not null || notes is not null;
    }
}

/// <summary>One debt the operator may pay — what to show, and the most that may be paid.</summary>
public sealed record DebtOption(int Id, string Label, decimal Remaining);
