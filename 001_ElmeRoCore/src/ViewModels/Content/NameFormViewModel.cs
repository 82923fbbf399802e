/*
 * Backs the add/rename form for one entry of a name library, either days or muscles. Resource keys
 * for the title and placeholder are built from the library kind. Validation checks the raw Name
 * against LibraryRules, and SubmitAsync sends the trimmed name as a create, or as an update of the
 * edited row's Id.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ElmeRo.Core.Content;
using ElmeRo.Core.Localization;

namespace ElmeRo.Core.ViewModels.Content;

public sealed partial class NameFormViewModel : ContentFormViewModel
{
    private readonly ContentServices _svc;
    private readonly NameLibrary _kind;
    private readonly LibraryRow? _editing;

    [ObservableProperty] private string _name;

    public NameFormViewModel(ContentServices svc, ILocalizer loc, NameLibrary kind, LibraryRow? editing)
        : base(loc, editing is not null)
    {
        _svc = svc;
        _kind = kind;
        _editing = editing;
        _name = editing?.Name ?? string.Empty;
    }

    /// <summary>
    /// Any kind other than Days maps to muscles; for example, Days while editing gives the title
    /// key Tr_days_edit.
    /// </summary>
    private string KindKey => _kind == NameLibrary.Days ? "days" : "muscles";

    public override string Title => Loc[$"Tr_{KindKey}_{(IsEditing ? "edit" : "add")}"];

    public string Placeholder => Loc[$"Tr_{KindKey}_placeholder"];

    protected override bool Validate()
    {
        Errors.Set("name", LibraryRules.ValidateName(Name), LibraryRules.MaxText);
        return !Errors.Any;
    }

    protected override Task SubmitAsync(CancellationToken ct)
    {
        var name = Name.Trim();
        return _editing is null
            ? _svc.Library.CreateNameAsync(_kind, name, ct)
            : _svc.Library.UpdateNameAsync(_kind, _editing.Id, name, ct);
    }

    protected override void OnLanguageChanged()
    {
        OnPropertyChanged(nameof(Placeholder));
        base.OnLanguageChanged();
    }
}
