/*
 * Backs a form for adding or editing one course, seeded from an existing course through
 * CourseFormValues.From, with observable fields and one error message per validated field. A
 * single-choice player picker is built and starts a search in the constructor. SaveAsync builds
 * Values, validates it, shows the localized message for each failing field, and only when nothing
 * fails calls UpdateAsync or CreateAsync and reports through Saved. A thrown exception is turned
 * into Error by TrainingErrors.Describe.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Training;

namespace ElmeRo.Core.ViewModels.Training;

/// <summary>
/// Add/edit a single course — and, when <c>template</c> is true, add/edit a *template*.
/// </summary>
public sealed partial class CourseFormViewModel : ViewModelBase
{
    private readonly CourseService _service;

    [ObservableProperty] private string _title;
    [ObservableProperty] private string _details;
    [ObservableProperty] private string _weight;
    [ObservableProperty] private string _price;
    [ObservableProperty] private string _notes;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowPlayer))] private bool _isTemplate;
    [ObservableProperty] private DateTime? _startsOn;
    [ObservableProperty] private DateTime? _endsOn;

    [ObservableProperty] private string? _titleError;
    [ObservableProperty] private string? _playerError;
    [ObservableProperty] private string? _weightError;
    [ObservableProperty] private string? _priceError;
    [ObservableProperty] private string? _endsOnError;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))] private string? _error;

    public CourseFormViewModel(CourseService service, ILocalizer loc, Course? existing = null, bool template = false) : base(loc)
    {
        _service = service;
        Existing = existing;
        var v = CourseFormValues.From(existing);
        _title = v.Title;
        _details = v.Details;
        _weight = v.Weight;
        _price = v.Price;
        _notes = v.Notes;
        // An existing course's own template flag takes precedence over the template argument.
        _isTemplate = existing?.IsTemplate ?? template;
        // Only the part before the first space or 'T' is parsed, as yyyy-MM-dd; anything else, or
        // null, gives a null date.
        _startsOn = TrainingErrors.ParseDate(v.StartsOn);
        _endsOn = TrainingErrors.ParseDate(v.EndsOn);
        Player = new PlayerPickerViewModel(service, multiple: false, initial: existing?.Player is { } p ? OptionItem.From(p) : null);
        // The search task is discarded, so the constructor returns before any results arrive.
        _ = Player.SearchAsync();
    }

    /// <summary>The course being edited, or null when adding one.</summary>
    public Course? Existing { get; }

    public bool IsEdit => Existing is not null;
    public bool IsV2 => _service.IsV2;
    /// <summary>The template toggle is only offered when adding a course on the v2 API.</summary>
    public bool CanChooseTemplate => IsV2 && !IsEdit;
    public string Header => IsEdit ? Loc["Tr_courses_edit"] : Loc["Tr_courses_add"];

    public PlayerPickerViewModel Player { get; }
    public bool HasError => !string.IsNullOrEmpty(Error);

    // A template has no player, so the picker's hidden.
    public bool ShowPlayer => !IsV2 || !IsTemplate;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))] private bool _isSaving;

    /// <summary>Raised with the saved course's id and whether it was just created.</summary>
    public Action<int, bool>? Saved { get; set; }
    public Action? Cancelled { get; set; }

    /// <summary>
    /// When not on v2, the template flag is false and both dates and notes are sent as empty
    /// strings, whatever the fields hold.
    /// </summary>
    public CourseFormValues Values =>
        new(Title, Player.Selected?.Id, Details, Weight, Price, IsV2 && IsTemplate,
            IsV2 ? TrainingErrors.FormatDate(StartsOn) : "", IsV2 ? TrainingErrors.FormatDate(EndsOn) : "", IsV2 ? Notes : "");

    private bool CanSave() => !IsSaving;

    [RelayCommand(CanExecute = nameof(CanSave))]
    public async Task SaveAsync()
    {
        var values = Values;
        var errors = values.Validate();
        // Each field is reassigned, so a field that now passes has its old message cleared to
        // null.
        TitleError = E("title", errors);
        PlayerError = E("player", errors);
        WeightError = E("weight", errors);
        PriceError = E("price", errors);
        EndsOnError = E("endsOn", errors);
        // A validation failure returns before IsSaving is set and before any service call.
        if (errors.Count > 0) return;

        // While true, CanSave disables SaveCommand, so a second save can't start until finally
        // resets it.
        IsSaving = true;
        Error = null;
        try
        {
            if (Existing is { } c)
            {
                await _service.UpdateAsync(c.Id, values);
                // The flag is false after an update; a create passes the returned id with true.
                Saved?.Invoke(c.Id, false);
            }
            else
            {
                var id = await _service.CreateAsync(values);
                Saved?.Invoke(id, true);
            }
        }
        catch (Exception ex) { Error = TrainingErrors.Describe(ex, Loc); }
        finally { IsSaving = false; }
    }

    [RelayCommand]
    private void Cancel() => Cancelled?.Invoke();

    private string? E(string field, IReadOnlyDictionary<string, string> errors)
    {
        // Every message is formatted with 255 as its argument.
        return errors.TryGetValue(field, out var key) ? Loc.Format(key, 255) : null;
    }
}
