/*
 * Edits a push scheme as either fixed sets and reps or a pyramid. The three text fields hold raw
 * input, and every change rebuilds the formatted text through SchemeText.Format. The constructor
 * seeds the fields from the record being edited, or else from a preset string, or else from
 * SchemeText.Empty, and then builds the first preview. Validation checks each part together with
 * the existing schemes and the edited record's Id. Submitting sends the same formatted text to
 * either update or create.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using ElmeRo.Core.Content;
using ElmeRo.Core.Localization;

namespace ElmeRo.Core.ViewModels.Content;

/// <summary>
/// Obrazec za shemo serij: fiksne serije ali piramida.
///
/// Vnos je sestavljen iz delov (stevilo serij / ponovitev); izpisan format
/// iz njih oblikuje program.
/// </summary>
public sealed partial class SchemeFormViewModel : ContentFormViewModel
{
    private readonly ContentServices _svc;
    private readonly PushScheme? _editing;
    private readonly IReadOnlyList<PushScheme> _existing;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsFixed))]
    private bool _isPyramid;
    [ObservableProperty] private string _sets;
    [ObservableProperty] private string _reps;
    [ObservableProperty] private string _pyramid;
    [ObservableProperty] private string _previewText = "";
    [ObservableProperty] private IReadOnlyList<SetBadge> _previewBadges = [];

    /// <param name="editing">null = sestavljanje novega zapisa</param>
    /// <param name="preset">prednastavitev (format SchemeText)</param>
    public SchemeFormViewModel(
        ContentServices svc, ILocalizer loc, PushScheme? editing,
        string? preset, IReadOnlyList<PushScheme> existing)
        : base(loc, editing != null)
    {
        _svc = svc;
        _editing = editing;
        _existing = existing;

        var initial = editing != null
            ? SchemeText.ToValues(editing.Numbers)
            : preset != null ? SchemeText.ToValues(preset) : SchemeText.Empty;
        // Backing fields are assigned directly, so the generated change handlers do not fire for
        // each field; the single UpdatePreview call below builds the preview once.
        _isPyramid = initial.Mode == SchemeMode.Pyramid;
        _sets = initial.Sets;
        _reps = initial.Reps;
        _pyramid = initial.Pyramid;
        UpdatePreview();
    }

    public override string Title => Loc[IsEditing ? "Sets_Edit" : "Sets_Add"];
    /// <summary>
    /// Inverse of IsPyramid; setting it writes IsPyramid, and the change notification on IsPyramid
    /// also raises IsFixed.
    /// </summary>
    public bool IsFixed { get => !IsPyramid; set => IsPyramid = !value; }

    /// <summary>Trenutne vrednosti obrazca.</summary>
    public SchemeValues Values => new(
        IsPyramid ? SchemeMode.Pyramid : SchemeMode.Fixed, Sets, Reps, Pyramid);

    partial void OnIsPyramidChanged(bool value) => UpdatePreview();
    partial void OnSetsChanged(string value) => UpdatePreview();
    partial void OnRepsChanged(string value) => UpdatePreview();
    partial void OnPyramidChanged(string value) => UpdatePreview();

    private void UpdatePreview()
    {
        PreviewText = SchemeText.Format(Values);
        // Badges come from parsing the formatted text back, so they reflect what would be stored
        // rather than the raw fields.
        PreviewBadges = SchemeBadges.For(SchemeText.Parse(PreviewText), Loc);
    }

    protected override bool Validate()
    {
        var values = Values;
        Errors.Set("sets", SchemeText.ValidateSets(values), SchemeText.MaxSets);
        // The Id is null when composing a new scheme.
        Errors.Set("reps", SchemeText.ValidateReps(values, _existing, _editing?.Id));
        Errors.Set("pyramid", SchemeText.ValidatePyramid(values, _existing, _editing?.Id));
        // All three checks run before the result is decided, so errors for every field appear at
        // once.
        return !Errors.Any;
    }

    protected override Task SubmitAsync(CancellationToken ct)
    {
        var numbers = SchemeText.Format(Values);
        return _editing != null
            ? _svc.Api.UpdatePushAsync(_editing.Id, numbers, ct)
            : _svc.Api.CreatePushAsync(numbers, ct);
    }

    protected override void OnLanguageChanged()
    {
        // The preview is rebuilt because the badges are built with the localizer and their text
        // depends on the current language.
        UpdatePreview();
        base.OnLanguageChanged();
    }
}
