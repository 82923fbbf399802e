/*
 * Lists gym cards page by page through the library service and hosts at most one add/edit form at
 * a time. CanManage is fixed from the session role when the view model is built, and it gates
 * opening a form, deleting and the row actions. A saved form closes itself, reports a create or an
 * update, and starts a reload. Deletes confirm first, then report and reload, and any failure is
 * shown.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Content;
using ElmeRo.Core.Localization;

namespace ElmeRo.Core.ViewModels.Content;

public sealed partial class CardsViewModel : ContentListViewModel<GymCard, CardRowViewModel>
{
    private readonly ContentServices _svc;

    public CardsViewModel(ContentServices svc, ISessionContext session, ILocalizer loc)
        : base(loc, "cards")
    {
        _svc = svc;
        // Read once: a later role change in the session does not update CanManage, and a missing
        // session passes a null role.
        CanManage = LibraryAccess.CanManageCards(session.Current?.Role);
    }

    /// <summary>Whether this account may change the card library.</summary>
    public bool CanManage { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFormOpen))]
    private CardFormViewModel? _form;

    public bool IsFormOpen => Form is not null;

    protected override Task<ContentPage<GymCard>> FetchAsync(ContentQuery query, CancellationToken ct) =>
        _svc.Library.GetCardsAsync(query, ct);

    protected override CardRowViewModel Wrap(GymCard model) => new(model, Loc, CanManage);

    [RelayCommand]
    private void Add() => OpenForm(null);

    [RelayCommand]
    private void Edit(CardRowViewModel? row)
    {
        if (row is not null) OpenForm(row.Model);
    }

    private void OpenForm(GymCard? editing)
    {
        if (!CanManage) return;

        var f = new CardFormViewModel(_svc, Loc, editing);
        // The success key is chosen by whether a card was passed in, and the reload is started
        // without being awaited.
        f.Saved += (_, _) => { CloseForm(); ShowSuccess(editing is null ? "Content_DoneCreate" : "Content_DoneUpdate"); _ = LoadAsync(); };
        f.Cancelled += (_, _) => CloseForm();
        Form = f;
    }

    private void CloseForm()
    {
        Form?.Dispose();
        Form = null;
    }

    [RelayCommand]
    private async Task DeleteAsync(CardRowViewModel? row)
    {
        if (row is null || !CanManage) return;

        var name = string.IsNullOrWhiteSpace(row.Model.Name) ? Loc["Content_ThisItem"] : row.Model.Name;
        if (!await _svc.Prompts.ConfirmAsync(Loc["Content_ConfirmDeleteTitle"], Loc.Format("Content_ConfirmDelete", name),
                Loc["Content_Delete"], Loc["Content_Cancel"])) return;

        // The reload sits inside the try, so a failed refresh after a successful delete is also
        // reported through ShowFailure.
        try
        {
            await _svc.Library.DeleteCardAsync(row.Model.Id);
            ShowSuccess("Content_DoneDelete"); // the card list has no in-use case
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ShowFailure(ex);
        }
    }

    public override void Dispose()
    {
        Form?.Dispose();
        base.Dispose();
    }
}
