using ElmeRo.Core.Api;
using ElmeRo.Core.Localization;

namespace ElmeRo.Core.ViewModels;

/// <summary>Turns an API/transport failure into a message fit for a person to read — no status
/// codes, no stack traces, no raw JSON. Every failure mode has its own line so the cashier can
/// tell "server down" from "your credentials are wrong" from "you shouldn't see this gym".</summary>
public static class ApiErrors
{
    /// <summary>
    /// Login maps Unauthorized and Validation to the same credentials line, so the form never says
    /// which field was wrong. A Server failure with no status reads as 500; any other unmapped kind
    /// shows its status, or 0 when none came back.
    /// </summary>
    public static string ForLogin(ApiException ex, ILocalizer loc) => ex.Kind switch
    {
        ApiErrorKind.Offline => loc["Login_ErrorOffline"],
        ApiErrorKind.Unreachable => loc["Login_ErrorServerUnreachable"],
        ApiErrorKind.Timeout => loc["Login_ErrorTimeout"],
        ApiErrorKind.Unauthorized or ApiErrorKind.Validation => loc["Login_InvalidCredentials"],
        ApiErrorKind.Forbidden => loc["Login_NotAllowed"],
        ApiErrorKind.TooManyRequests => loc["Login_ErrorTooMany"],
        ApiErrorKind.Server => loc.Format("Login_ErrorServer", ex.Status ?? 500),
        _ => loc.Format("Login_ErrorUnknown", ex.Status ?? 0),
    };

    /// <summary>
    /// Anything that is not an ApiException gets the generic line, so an exception's own text never
    /// reaches the screen. TooManyRequests reuses the login wording because it has no key of its
    /// own here.
    /// </summary>
    public static string Describe(Exception ex, ILocalizer loc) => ex is ApiException api
        ? api.Kind switch
        {
            ApiErrorKind.Offline => loc["Error_Offline"],
            ApiErrorKind.Unreachable => loc["Error_Unreachable"],
            ApiErrorKind.Timeout => loc["Error_Timeout"],
            ApiErrorKind.Forbidden => loc["Error_Forbidden"],
            ApiErrorKind.Server => loc.Format("Error_Server", api.Status ?? 500),
            ApiErrorKind.TooManyRequests => loc["Login_ErrorTooMany"],
            _ => loc["Error_Generic"],
        }
        : loc["Error_Generic"];

    /// <summary>What a mutation that failed should tell the user: the server's own sentence when it
    /// gave one, otherwise the generic wording — never a stray exception message.</summary>
    public static string Message(Exception ex, ILocalizer loc) => ex is ApiException api
        && api.Kind is ApiErrorKind.Validation or ApiErrorKind.Conflict or ApiErrorKind.Unknown
        && !string.IsNullOrWhiteSpace(api.FirstMessage)
            ? api.FirstMessage!
            : Describe(ex, loc);
}
