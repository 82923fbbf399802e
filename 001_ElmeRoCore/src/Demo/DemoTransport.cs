/*
 * Fails each call, whatever its method, path, query or body, with a NotFound ApiException carrying
 * status 404 and message `demo`.
 */
using ElmeRo.Core.Api;

namespace ElmeRo.Core.Demo;

// Answers every request with a 404.
public sealed class DemoTransport : IApiTransport
{
    public Task<string> SendAsync(
        HttpMethod method,
        string path,
        IReadOnlyDictionary<string, string>? query = null,
        object? body = null,
        CancellationToken ct = default)
    {
        throw new ApiException(ApiErrorKind.NotFound, 404, "demo");
    }
}
