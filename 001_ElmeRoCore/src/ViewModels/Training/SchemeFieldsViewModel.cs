using System.Collections.Generic;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Training;

namespace ElmeRo.Core.ViewModels.Training;

/// <summary>
/// The editable form over an <see cref="ExerciseScheme"/>: six free text fields with inline errors
/// (Tr_errors_* for unparsable numbers, plus the codes from <see cref="CourseTreeOps.SchemeErrors"/>,
/// translated here).
///
/// <see cref="Validate"/> shows this state's inline errors and returns the scheme, or null while one is
/// invalid, so what happens next is the host's decision.
/// </summary>
public sealed partial class SchemeFieldsViewModel : ObservableObject
{
    readonly ILocalizer _loc;

    public SchemeFieldsViewModel(ILocalizer loc, ExerciseScheme? scheme = null)
    {
        _loc = loc;
        var s = scheme ?? ExerciseScheme.Empty;
        // Invariant culture and "0.##" keep the text parsable by Validate, e.g. 12.5 kg shows as
        // "12.5" and 20 as "20".
        _sets = s.Sets?.ToString(CultureInfo.InvariantCulture) ?? "";
        _reps = s.Reps ?? "";
        _rest = s.RestSeconds?.ToString(CultureInfo.InvariantCulture) ?? "";
        _weight = s.WeightKg?.ToString("0.##", CultureInfo.InvariantCulture) ?? "";
        _tempo = s.Tempo ?? "";
        _notes = s.Notes ?? "";
    }

    [ObservableProperty]
    private string _sets;

    [ObservableProperty]
    private string _reps;

    [ObservableProperty]
    private string _rest;

    [ObservableProperty]
    private string _weight; // kg, empty = unset

    [ObservableProperty]
    private string _tempo;

    [ObservableProperty]
    private string _notes;

    // Inline errors, set by Validate.
    [ObservableProperty]
    private string? _setsError;

    [ObservableProperty]
    private string? _repsError;

    [ObservableProperty]
    private string? _restError;

    [ObservableProperty]
    private string? _weightError;

    [ObservableProperty]
    private string? _tempoError;

    static bool TryInt(string text, out int? value, out bool bad)
    {
        var t = TrainingText.ToAsciiDigits(text).Trim();
        value = null;
        bad = false;
        // Empty or whitespace text means unset: success with a null value, not an error.
        if (t.Length == 0) return true;
        // Text out of int range, such as "99999999999", fails here too and counts as bad.
        if (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)) { value = n; return true; }
        bad = true;
        return false;
    }

    /// <summary>
    /// Shows this state's inline errors and returns the scheme, or null while one is invalid.
    /// Sets, reps, rest and weight accept any digit script (ToAsciiDigits); tempo and notes are free text.
    /// </summary>
    public ExerciseScheme? Validate()
    {
        TryInt(Sets, out var sets, out var setsBad);
        TryInt(Rest, out var rest, out var restBad);
        decimal? weight = null;
        var weightText = TrainingText.ToAsciiDigits(Weight).Trim();
        // NumberStyles.Number takes a '.' decimal point and thousands commas under the invariant
        // culture, so "1,000.5" parses to 1000.5.
        var weightBad = weightText.Length > 0 && !decimal.TryParse(weightText, NumberStyles.Number, CultureInfo.InvariantCulture, out _);
        if (weightText.Length > 0 && !weightBad) weight = decimal.Parse(weightText, NumberStyles.Number, CultureInfo.InvariantCulture);

        var scheme = new ExerciseScheme(
            sets,
            TrainingText.Optional(TrainingText.ToAsciiDigits(Reps)),
            rest,
            weight,
            TrainingText.Optional(Tempo),
            TrainingText.Optional(Notes));

        var errors = CourseTreeOps.SchemeErrors(scheme);
        // A parse failure shows the range message and wins over any code from SchemeErrors for the
        // same field.
        SetsError = setsBad ? _loc["Tr_errors_setsRange"] : Msg(errors, "sets");
        RepsError = Msg(errors, "reps");
        RestError = restBad ? _loc["Tr_errors_restRange"] : Msg(errors, "rest");
        WeightError = weightBad ? _loc["Tr_errors_weightRange"] : Msg(errors, "weight");
        TempoError = Msg(errors, "tempo");
        // A field that failed to parse was passed as null, so SchemeErrors alone would miss it;
        // the bad flags are needed.
        return setsBad || restBad || weightBad || errors.Count > 0 ? null : scheme;
    }

    string? Msg(IReadOnlyDictionary<string, string> errors, string key) =>
        errors.TryGetValue(key, out var code) ? _loc[code] : null;
}
