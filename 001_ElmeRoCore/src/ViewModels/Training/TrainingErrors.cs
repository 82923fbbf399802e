using System;
using System.Globalization;
using System.Linq;
using ElmeRo.Core.Api;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Training;

namespace ElmeRo.Core.ViewModels.Training;

/// <summary>
/// Server-error mapping: a notDeleted error explains why a course can't be removed,
/// backend validation details are shown verbatim, otherwise the usual API message + localised fallback.
/// </summary>
internal static class TrainingErrors
{
    public static string Describe(Exception ex, ILocalizer loc)
    {
        if (ex is NotDeletedException) return loc["Tr_errors_notDeleted"];
        // Only the first message of the first field is shown, falling back to the exception
        // message when that field's list is empty.
        if (ex is ApiException { Kind: ApiErrorKind.Validation } api && api.FieldErrors.Count > 0)
            return api.FieldErrors.First().Value.FirstOrDefault() ?? api.Message;
        // A non-blank server message wins over the generic mapping for these kinds only.
        if (ex is ApiException { Kind: ApiErrorKind.Validation or ApiErrorKind.NotFound or ApiErrorKind.Unknown } a &&
            !string.IsNullOrWhiteSpace(a.ServerMessage))
            return a.ServerMessage!;
        return ApiErrors.Describe(ex, loc);
    }

    /// <summary>
    /// Invariant culture keeps the wire format as yyyy-MM-dd whatever the UI locale; null becomes
    /// an empty string.
    /// </summary>
    public static string FormatDate(DateTime? d) =>
        d is null ? "" : d.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Drops any time part after a space or 'T', so "2024-05-01T10:00" parses as the date alone;
    /// null, empty or malformed input gives null.
    /// </summary>
    public static DateTime? ParseDate(string? s) =>
        DateTime.TryParseExact(s?.Split(' ', 'T')[0], "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d) ? d : null;
}
