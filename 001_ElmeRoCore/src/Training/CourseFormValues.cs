/*
 * Holds the course form's raw text values and turns them into the legacy or v2 request body, or
 * into a map of field errors. From fills the form from a loaded course and falls back to the
 * nested player's id. Both mappings trim the title but treat price differently: legacy sends
 * cleaned text, v2 a whole number. Neither mapping calls Validate, so invalid values still map.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ElmeRo.Core.Training;

/// <summary>The course form's values and their mapping to the API bodies.</summary>
public sealed record CourseFormValues(
    string Title,
    int? PlayerId,
    string Details = "",
    string Weight = "",
    string Price = "",
    bool IsTemplate = false,
    string StartsOn = "",
    string EndsOn = "",
    string Notes = "")
{
    /// <summary>The form values of an existing course (empty values for none).</summary>
    public static CourseFormValues From(Course? c)
    {
        // A missing course gives an empty title and no player.
        if (c is null) return new CourseFormValues("", null);

        return new CourseFormValues(
            c.Title ?? "",
            c.PlayerId ?? c.Player?.Id,
            c.Details ?? "",
            c.Weight ?? "",
            TrainingText.HasPrice(c.Price) ? TrainingText.CleanNumber(c.Price) : "",
            c.IsTemplate,
            c.StartsOn ?? "",
            c.EndsOn ?? "",
            c.Notes ?? "");
    }

    /// <summary>The legacy create/update body; an empty price becomes "0".</summary>
    public LegacyCourseBody ToLegacy()
    {
        var body = new LegacyCourseBody
        {
            Title = Title.Trim(),
            PlayerId = PlayerId ?? 0,
            Details = TrainingText.Optional(Details),
            Weight = TrainingText.Optional(TrainingText.ToAsciiDigits(Weight)),
        };
        var price = TrainingText.CleanNumber(Price);
        // The legacy body never carries an empty price.
        body.Price = string.IsNullOrEmpty(price) ? "0" : price;
        return body;
    }

    /// <summary>The v2 create/update body; templates carry no player.</summary>
    public V2CourseBody ToV2()
    {
        var body = new V2CourseBody { Title = Title.Trim() };
        // A template drops any chosen player even when PlayerId is set.
        body.PlayerId = IsTemplate ? null : PlayerId;
        body.IsTemplate = IsTemplate;
        body.Details = TrainingText.Optional(Details);
        body.Weight = TrainingText.Optional(TrainingText.ToAsciiDigits(Weight));
        // Math.Round rounds to even by default, so a cleaned 12.5 gives 12 and 13.5 gives 14; an
        // empty or unparsable price gives 0.
        body.Price = decimal.TryParse(TrainingText.CleanNumber(Price), NumberStyles.Number,
            CultureInfo.InvariantCulture, out var amount)
            ? (long)Math.Round(amount)
            : 0L;
        body.StartsOn = TrainingText.Optional(StartsOn);
        body.EndsOn = TrainingText.Optional(EndsOn);
        body.Notes = TrainingText.Optional(Notes);
        return body;
    }

    /// <summary>Field errors keyed by field, valued by translation key.</summary>
    public IReadOnlyDictionary<string, string> Validate()
    {
        // An empty result means the form passes.
        Dictionary<string, string> errors = [];

        var title = Title.Trim();
        if (title.Length == 0) errors["title"] = "Tr_errors_titleRequired";
        else if (title.Length > 255) errors["title"] = "Tr_errors_tooLong";

        // Templates are the only courses allowed without a player.
        if (!PlayerId.HasValue && !IsTemplate) errors["player"] = "Tr_errors_playerRequired";

        if (Weight.Trim().Length > 255) errors["weight"] = "Tr_errors_tooLong";

        var price = TrainingText.CleanNumber(Price);
        // Accepts digits with one optional decimal part: "1.5" passes, while ".5" and "1,5" fail.
        if (price.Length > 0 && !Regex.IsMatch(price, @"^\d+(\.\d+)?$"))
            errors["price"] = "Tr_errors_priceInvalid";

        // The dates are compared as ordinal strings, which is chronological only for fixed-width
        // forms such as yyyy-MM-dd.
        if (EndsOn.Length > 0 && StartsOn.Length > 0 && string.CompareOrdinal(EndsOn, StartsOn) < 0)
            errors["endsOn"] = "Tr_errors_endBeforeStart";

        return errors;
    }
}
