using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Content;
using ElmeRo.Core.Localization;

namespace ElmeRo.Core.ViewModels.Content;

/// <summary>
/// The Sets &amp; Reps presets from <c>push_numbers</c>. API 2.0 adds row-level counts and
/// forced deletes of schemes still in use.
/// </summary>
public sealed partial class SetsRepsViewModel : ContentListViewModel<PushScheme, SchemeRowViewModel>
{
    private readonly ContentServices _svc;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsFormOpen))]
    private SchemeFormViewModel? _form;

    public SetsRepsViewModel(ContentServices svc, ISessionContext session, ILocalizer loc) : base(loc, "pushes")
    {
        _svc = svc;
        IsV2 = svc.IsV2;
        // A missing session gives a null role, which the access check decides on.
        CanManage = ContentAccess.CanManagePushes(session.Current?.Role);
    }

    public bool IsV2 { get; }

    public bool CanManage { get; }

    /// <summary>Row counts are API 2.0; legacy SSR omits the column.</summary>
    public bool ShowUsage => IsV2;

    /// <summary>Tap-to-fill examples. Read from the single source the badges are drawn from.</summary>
    public IReadOnlyList<string> Presets => SchemeText.Presets;

    public bool IsFormOpen => Form != null;

    protected override Task<ContentPage<PushScheme>> FetchAsync(ContentQuery query, CancellationToken ct)
        => _svc.Api.GetPushesAsync(query, ct);

    protected override SchemeRowViewModel Wrap(PushScheme model)
        => new(model, Loc, CanManage, ShowUsage);

    [RelayCommand]
    private void Add() => OpenForm(null, null);

    [RelayCommand]
    private void AddFromPreset(string? preset) => OpenForm(null, preset);

    [RelayCommand]
    private void Edit(SchemeRowViewModel? row)
    {
        if (row != null) OpenForm(row.Model, null);
    }

    private void OpenForm(PushScheme? editing, string? preset)
    {
        // A non-admin cannot author schemes - the server would reject it with a 403 the
        // screen has no remedy for, so the form never opens.
        if (!CanManage) return;
        var vm = new SchemeFormViewModel(_svc, Loc, editing, preset, Models);
        // The delegate captures editing, so the message distinguishes create from update; the list
        // reloads without being awaited.
        vm.Saved += (_, _) => { CloseForm(); ShowSuccess(editing == null ? "Content_DoneCreate" : "Content_DoneUpdate"); _ = LoadAsync(); };
        vm.Cancelled += (_, _) => CloseForm();
        Form = vm;
    }

    private void CloseForm()
    {
        // Disposes the old form before clearing it so its handlers and resources do not outlive
        // the screen.
        Form?.Dispose();
        Form = null;
    }

    [RelayCommand]
    private async Task DeleteAsync(SchemeRowViewModel? row)
    {
        if (row == null || !CanManage) return;
        var text = Loc.Format("Content_ConfirmDelete", row.Numbers);
        // Older servers cannot force a delete, so the first prompt carries the hint instead of a
        // second prompt later.
        if (!IsV2)
            text = $"{text} {Loc["Sets_DeleteHint"]}";
        if (!await _svc.Prompts.ConfirmAsync(Loc["Content_ConfirmDeleteTitle"], text, Loc["Content_Delete"], Loc["Content_Cancel"]))
            return;
        try
        {
            await _svc.Api.DeletePushAsync(row.Model.Id);
            ShowSuccess("Content_DoneDelete");
            await LoadAsync();
        }
        catch (InUseException inUse) when (IsV2)
        {
            // Still referenced by an exercise: confirming again forces the delete.
            var message = string.IsNullOrWhiteSpace(inUse.ServerMessage)
                ? Loc["Sets_InUseMessage"] : inUse.ServerMessage;
            if (!await _svc.Prompts.ConfirmAsync(Loc["Sets_InUseTitle"], message,
                    Loc["Sets_InUseConfirm"], Loc["Content_Cancel"])) return;
            // The forced delete has its own handler because a failure here would otherwise escape
            // the outer catch.
            try { await _svc.Api.DeletePushAsync(row.Model.Id, force: true); ShowSuccess("Content_DoneDelete"); await LoadAsync(); }
            catch (Exception ex) { ShowFailure(ex); }
        }
        catch (Exception ex) { ShowFailure(ex); }
    }

    public override void Dispose()
    {
        // An open form is disposed together with the screen, since closing it is the only other
        // place it is disposed.
        Form?.Dispose();
        base.Dispose();
    }
}
