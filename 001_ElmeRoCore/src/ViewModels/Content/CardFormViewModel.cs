/*
 * Backs the add/edit form for a gym card. The constructor seeds the three text fields from the
 * card being edited. Validate records one error per field. SubmitAsync sends the normalised values
 * to the library as a create when no card was given, or as an update of that card's Id otherwise.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ElmeRo.Core.Content;
using ElmeRo.Core.Localization;

namespace ElmeRo.Core.ViewModels.Content;

public sealed partial class CardFormViewModel : ContentFormViewModel
{
    private readonly ContentServices _svc;
    private readonly GymCard? _editing;

    [ObservableProperty] private string _name;

    [ObservableProperty] private string _price;

    [ObservableProperty] private string _days;

    public CardFormViewModel(ContentServices svc, ILocalizer loc, GymCard? editing)
        : base(loc, editing is not null)
    {
        _svc = svc;
        _editing = editing;
        // Add and edit share this path; with a null card, the starting text is whatever
        // CardRules.ToValues returns for null.
        var v = CardRules.ToValues(editing);
        _name = v.Name;
        _price = v.Price;
        _days = v.Days;
    }

    public override string Title => Loc[IsEditing ? "Cards_Edit" : "Cards_Add"];

    public CardValues Values => new(Name, Price, Days);

    protected override bool Validate()
    {
        Errors.Set("name", CardRules.ValidateName(Name));
        Errors.Set("price", CardRules.ValidatePrice(Price));
        Errors.Set("days", CardRules.ValidateDays(Days), CardRules.MaxDays);
        return !Errors.Any;
    }

    protected override Task SubmitAsync(CancellationToken ct)
    {
        // Normalise once for both paths.
        var input = CardRules.ToInput(Values);
        return _editing is null
            ? _svc.Library.CreateCardAsync(input.Name, input.Price, input.Days, ct)
            : _svc.Library.UpdateCardAsync(_editing.Id, input.Name, input.Price, input.Days, ct);
    }

}
