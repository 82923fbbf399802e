namespace ElmeRo.Core.Api;

/// <summary>
/// The thin HTTP client every feature screen uses, so none of them builds a URL by hand or
/// reads a status code. Everything above this interface is testable without an emulator.
/// </summary>
public interface IApiTransport
{
    /// <summary>
    /// Send a JSON request and return the raw response body.
    /// Throws <see cref="ApiException"/> on a non-2xx response, with the parsed error.
    /// </summary>
    /// <param name="method">HTTP method.</param>
    /// <param name="path">Absolute path, e.g. <c>/api/v2/ui/accounting/debts</c>.</param>
    /// <param name="query">Query-string values; null entries are dropped.</param>
    /// <param name="body">Anything JSON-serialisable; null sends no body.</param>
    /// <param name="ct">Cancellation.</param>
    Task<string> SendAsync(
        HttpMethod method,
        string path,
        IReadOnlyDictionary<string, string>? query = null,
        object? body = null,
        CancellationToken ct = default);
}
