namespace ElmeRo.Core.Api;

/// <summary>Everything the client surfaces as an error, with the branch to render.</summary>
public sealed class ApiException : Exception
{
    public ApiErrorKind Kind { get; }

    public ApiException(ApiErrorKind kind, int? status = null, string? serverMessage = null,
        IReadOnlyDictionary<string, string[]>? fieldErrors = null, Exception? inner = null)
        : base(serverMessage ?? kind.ToString(), inner)
    {
        Kind = kind;
        Status = status;
        ServerMessage = serverMessage;
        FieldErrors = fieldErrors ?? new Dictionary<string, string[]>();
    }

    /// <summary>HTTP status when a response arrived at all.</summary>
    public int? Status { get; }

    /// <summary>The server's general message, verbatim (not yet translated).</summary>
    public string? ServerMessage { get; }

    /// <summary>
    /// Keyed by field name, each field may hold several messages; FirstMessage takes the first
    /// message of whichever field enumerates first.
    /// </summary>
    public IReadOnlyDictionary<string, string[]> FieldErrors { get; }

    /// <summary>
    /// Machine code a structured API error carries, so a screen can render
    /// purpose-built guidance instead of the generic message.
    /// `null` for envelopes without one.
    /// </summary>
    public string? Code { get; init; }

    /// <summary>First validation message, or the server message, or <see langword="null"/>.</summary>
    public string? FirstMessage => FieldErrors.Values.SelectMany(v => v).FirstOrDefault() ?? ServerMessage;
}
