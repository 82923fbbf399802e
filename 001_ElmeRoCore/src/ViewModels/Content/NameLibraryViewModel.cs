/*
 * Lists one name library, days or muscles, and drives adding, renaming, deleting and importing
 * defaults for it. The v2 flag is read once from the services; it picks the sort field, enables
 * default import and turns on the forced-delete path in LibraryDelete. CanManage is read once from
 * the session role and gates each action. A saved form, a finished import or a finished delete
 * shows a success message and reloads the list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Content;
using ElmeRo.Core.Localization;

namespace ElmeRo.Core.ViewModels.Content;

public sealed partial class NameLibraryViewModel : ContentListViewModel<LibraryRow, NameRowViewModel>
{
    private readonly ContentServices _svc;

    public NameLibraryViewModel(ContentServices svc, ISessionContext session, ILocalizer loc, NameLibrary kind)
        : base(loc, kind == NameLibrary.Days ? "days" : "muscles")
    {
        _svc = svc;
        Kind = kind;
        IsV2 = svc.IsV2;
        CanManage = LibraryAccess.CanManageTraining(session.Current?.Role);
        // v2 lists sort by position, and older contracts sort by id.
        Sort = IsV2 ? "position" : "id";
    }

    public NameLibrary Kind { get; }

    public string KindKey => Kind == NameLibrary.Days ? "days" : "muscles";

    /// <summary>Defaults, positions and the "in use" guard.</summary>
    public bool IsV2 { get; }

    /// <summary>
    /// Whether this account may add, rename or remove an entry.
    /// This gates the controls, not the screen.
    /// </summary>
    public bool CanManage { get; }

    /// <summary>The defaults action needs the v2 contract and manage rights.</summary>
    public bool CanImportDefaults => IsV2 && CanManage;

    /// <summary>
    /// These three texts are rebuilt from Loc on each read, so OnLanguageChanged must raise them by
    /// name.
    /// </summary>
    public string Subtitle => Loc["Tr_" + KindKey + "_subtitle"];

    public string AddText => Loc["Tr_" + KindKey + "_add"];

    public string EmptyText => Loc["Tr_" + KindKey + "_empty"];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFormOpen))]
    private NameFormViewModel? _form;

    [ObservableProperty] private bool _isImporting;

    public bool IsFormOpen => Form is not null;

    protected override Task<ContentPage<LibraryRow>> FetchAsync(ContentQuery query, CancellationToken ct) =>
        _svc.Library.GetNamesAsync(Kind, query, ct);

    protected override NameRowViewModel Wrap(LibraryRow model) => new(model, Loc, CanManage);

    [RelayCommand]
    private void Add() => OpenForm(null);

    [RelayCommand]
    private void Edit(NameRowViewModel? row)
    {
        if (row is not null) OpenForm(row.Model);
    }

    private void OpenForm(LibraryRow? editing)
    {
        if (!CanManage) return;

        var f = new NameFormViewModel(_svc, Loc, Kind, editing);
        // Unlike the delete and import paths, the reload after a save is not awaited.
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
    private async Task ImportDefaultsAsync()
    {
        // IsImporting stays true until the finally block, so a second tap while an import runs
        // returns here instead of starting another.
        if (!CanImportDefaults || IsImporting) return;

        IsImporting = true;
        try
        {
            await _svc.Library.ImportDefaultsAsync();
            ShowSuccess("Content_DoneCreate");
            // Success reuses the create message, and a failed reload after an import also lands in
            // ShowFailure.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ShowFailure(ex);
        }
        finally
        {
            IsImporting = false;
        }
    }

    [RelayCommand]
    private Task DeleteAsync(NameRowViewModel? row)
    {
        if (row is null || !CanManage) return Task.CompletedTask;

        // The force flag comes from LibraryDelete: false on the first try, and true only after a
        // v2 in-use report and a second confirmation.
        return LibraryDelete.RunAsync(_svc, Loc, row.Model.Name, IsV2,
            force => _svc.Library.DeleteNameAsync(Kind, row.Model.Id, force),
            async () => { ShowSuccess("Content_DoneDelete"); await LoadAsync(); },
            ShowFailure);
    }

    protected override void OnLanguageChanged()
    {
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(AddText));
        OnPropertyChanged(nameof(EmptyText));
        base.OnLanguageChanged();
    }

    /// <summary>
    /// An open form is disposed along with the list.
    /// </summary>
    public override void Dispose()
    {
        Form?.Dispose();
        base.Dispose();
    }
}
