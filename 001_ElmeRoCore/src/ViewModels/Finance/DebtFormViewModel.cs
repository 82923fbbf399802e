using CommunityToolkit.Mvvm.ComponentModel;
using ElmeRo.Core.Api;
using ElmeRo.Core.Finance;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Models;

namespace ElmeRo.Core.ViewModels.Finance;

/// <summary>
/// The add debt / edit debt form. <see cref="IsEditing"/> tells the view which
/// controls are shown.
/// </summary>
public sealed partial class DebtFormViewModel : FinanceFormViewModel
{
    private readonly IFinanceApi _api;
    private readonly Debt? _editing;

    public DebtFormViewModel(
        IFinanceApi api, ILocalizer loc, Debt? editing,
        Func<string, Task> onSaved, Action onCancel, TimeSpan? debounce = null)
        : base(loc, onSaved, onCancel)
    {
        _api = api;
        _editing = editing;

        Player = new PlayerPickerViewModel(api, debounce);

        if (editing is not null)
        {
            // Null notes become empty so the details box and its validation always see a string.
            Details = editing.Details ?? "";
            // An edit shows the debt's total as the starting amount; the total is never sent on
            // save.
            AmountText = Amounts.ToInput(DebtMath.Total(editing));
        }
    }

    /// <summary>Editing an existing debt, or recording a new one.</summary>
    public bool IsEditing => _editing is not null;
    public bool IsCreating => !IsEditing;

    public override string Title => IsEditing ? Loc["Fin_Debts_EditTitle"] : Loc["Fin_Debts_Add"];

    public PlayerPickerViewModel Player { get; }

    /// <summary>The fixed player line, shown instead of the picker while editing.</summary>
    public string FixedPlayerName => _editing?.Player?.Name
                                     ?? (_editing?.PlayerId is { } id ? "#" + id : "");

    /// <summary>The fixed Amount line (total), shown while editing.</summary>
    public string FixedAmountText =>
        _editing is not null ? Overview.Formatters.Money(DebtMath.Total(_editing), Loc) : "";

    [ObservableProperty] private string? _playerError;
    [ObservableProperty] private string _amountText = "";
    [ObservableProperty] private string? _amountError;
    [ObservableProperty] private string _details = "";
    [ObservableProperty] private string? _detailsError;

    public override bool Validate()
    {
        DetailsError = T(FinanceRules.DebtDetails(Details));

        if (IsEditing)
        {
            // The player and amount are fixed and never sent back for an edit, so
            // they have nothing to validate — only the notes do.
            PlayerError = AmountError = null;
            return DetailsError is null;
        }

        // A new debt needs a picked player and a parsable amount; the notes rule above runs in
        // both modes.
        PlayerError = T(FinanceRules.DebtPlayer(Player.SelectedId));
        AmountError = T(FinanceRules.DebtAmount(AmountText));
        return DetailsError is null && PlayerError is null && AmountError is null;
    }

    protected override async Task<string> SubmitAsync()
    {
        if (_editing is not null)
        {
            // Only the trimmed notes go to the server on edit; player and total stay as they were.
            await _api.UpdateDebtAsync(_editing.Id, Details.Trim());
            return "Fin_Done_Update";
        }

        // Runs only after Validate passed, which is what makes the two null-forgiving reads hold.
        await _api.CreateDebtAsync(Player.SelectedId!.Value, Amounts.Parse(AmountText)!.Value, Details.Trim());
        return "Fin_Done_Create";
    }

    protected override bool ApplyServerErrors(Exception ex)
    {
        var player = FinanceErrors.Field(ex, "player_id");
        // The server may report the amount under either "price" or "total"; both land on the one
        // Amount field.
        var total = FinanceErrors.Field(ex, "price", "total");
        var details = FinanceErrors.Field(ex, "details");

        if (player is not null) PlayerError = player;
        if (total is not null) AmountError = total;
        if (details is not null) DetailsError = details;

        // False means no field matched, so the error is not tied to any field here.
        return player is not null || total is not null || details is not null;
    }
}
