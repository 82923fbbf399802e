/*
 * Creates or edits one purchase or sale entry. The constructor prefills the fields from an
 * existing entry. Validate checks details and price locally through FinanceRules and sets an error
 * for each field. SubmitAsync calls update or create and returns a localization key for the done
 * message. ApplyServerErrors maps field errors from the server onto the same error properties.
 * SubmitAsync expects Validate to have accepted PriceText already, because it unwraps the parsed
 * price without a check.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ElmeRo.Core.Api;
using ElmeRo.Core.Finance;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Models;

namespace ElmeRo.Core.ViewModels.Finance;

public sealed partial class LedgerFormViewModel : FinanceFormViewModel
{
    private readonly IFinanceApi _api;
    /// <summary>
    /// Null means a new entry. When set, its Id is the target of the update, and IsEditing and
    /// Title switch to the edit wording.
    /// </summary>
    private readonly LedgerEntry? _editing;

    public LedgerFormViewModel(IFinanceApi api, ILocalizer loc, LedgerKind kind, LedgerEntry? editing,
        Func<string, Task> onSaved, Action onCancel)
        : base(loc, onSaved, onCancel)
    {
        _api = api;
        Kind = kind;
        _editing = editing;
        if (editing is not null)
        {
            Details = editing.Details ?? "";
            PriceText = Amounts.ToInput(editing.Price);
        }
    }

    public LedgerKind Kind { get; }
    private string KindKey => Kind == LedgerKind.Sales ? "Sales" : "Purchases";

    public bool IsEditing => _editing is not null;
    public override string Title => Loc[IsEditing ? $"Fin_{KindKey}_Edit" : $"Fin_{KindKey}_Add"];
    public string DetailsPlaceholder => Loc[$"Fin_{KindKey}_DetailsPlaceholder"];

    [ObservableProperty] public partial string Details { get; set; } = "";
    [ObservableProperty] public partial string PriceText { get; set; } = "";

    [ObservableProperty] public partial string? DetailsError { get; set; }
    [ObservableProperty] public partial string? PriceError { get; set; }

    public override bool Validate()
    {
        // Both errors are computed before returning, so the form shows every failing field at once
        // rather than only the first.
        DetailsError = T(FinanceRules.LedgerDetails(Details));
        PriceError = T(FinanceRules.LedgerPrice(PriceText));
        return DetailsError is null && PriceError is null;
    }

    protected override async Task<string> SubmitAsync()
    {
        var price = Amounts.Parse(PriceText)!.Value;
        if (_editing is not null)
        {
            // Details are sent trimmed in both the update and the create branch.
            await _api.UpdateLedgerAsync(Kind, _editing.Id, Details.Trim(), price);
            return "Fin_Done_Update";
        }
        await _api.CreateLedgerAsync(Kind, Details.Trim(), price);
        return "Fin_Done_Create";
    }

    /// <summary>
    /// Returns true when the exception carried an error for at least one of the two fields. A field
    /// without a server error keeps its earlier error and is not cleared.
    /// </summary>
    protected override bool ApplyServerErrors(Exception ex)
    {
        var details = FinanceErrors.Field(ex, "details");
        var price = FinanceErrors.Field(ex, "price");
        if (details is not null)
        {
            DetailsError = details;
        }
        if (price is not null)
        {
            PriceError = price;
        }
        return details is not null || price is not null;
    }
}
