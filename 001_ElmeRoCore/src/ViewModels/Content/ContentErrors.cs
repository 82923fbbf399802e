using ElmeRo.Core.Api;
using ElmeRo.Core.Content;

namespace ElmeRo.Core.ViewModels.Content;

/// <summary>Present-time error rendering for a form-level failure, shared by the content forms.</summary>
public static class ContentErrors
{
    /// <summary>A non-blank server message from an API error of a form-level kind, or from an in-use conflict, is shown as is; everything else maps to the generic copy.</summary>
    public static string Describe(Exception ex, Localization.ILocalizer loc)
    {
        if (ex is ApiException a)
        {
            // The 'or' patterns bind tighter than &&, so the blank check applies to every listed
            // kind, not only Unknown.
            if (a.Kind is ApiErrorKind.Validation or ApiErrorKind.NotFound or ApiErrorKind.Conflict or ApiErrorKind.Unknown &&
                !string.IsNullOrWhiteSpace(a.FirstMessage))
                return a.FirstMessage!;
        }
        else if (ex is InUseException iue && !string.IsNullOrWhiteSpace(iue.ServerMessage))
            return iue.ServerMessage!;
        // Other kinds, blank server messages and all other exceptions get the generic localized
        // text.
        return ApiErrors.Describe(ex, loc);
    }
}
