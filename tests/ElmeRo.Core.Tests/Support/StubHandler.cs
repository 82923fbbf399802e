/*
 * Acts as an in-memory HTTP server for the API client. Each request is recorded as a Call, then
 * answered by the first registered route whose method and path prefix match, or otherwise by a 404
 * JSON error. Tests read Calls afterwards to check paths, query values, bodies and headers.
 */
using System.Net;
using System.Text;

namespace ElmeRo.Core.Tests.Support;

/// <summary>
/// Stands in for the server: records each request the client built (method, path with query,
/// headers, body) and answers with the first route whose method and path prefix match, else 404.
/// </summary>
public sealed class StubHandler : HttpMessageHandler
{
    public sealed record Call(HttpMethod Method, string PathAndQuery, string? Body, HttpRequestMessage Request)
    {
        public string Path => PathAndQuery.Split('?')[0];
        /// <summary>
        /// Splits on the first '?' and then on '&amp;'; keys and values are unescaped, and '+' in a
        /// value becomes a space. A key with no '=' gives an empty string, the first matching pair
        /// wins, and an absent key gives null.
        /// </summary>
        public string? Query(string key)
        {
            var parts = PathAndQuery.Split('?', 2);
            if (parts.Length < 2) return null;
            foreach (var pair in parts[1].Split('&'))
            {
                var kv = pair.Split('=', 2);
                if (Uri.UnescapeDataString(kv[0]) == key) return kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
            }
            return null;
        }
    }

    /// <summary>
    /// A null method matches any verb.
    /// </summary>
    private readonly List<(HttpMethod? Method, string Prefix, Func<Call, (HttpStatusCode, string)> Answer)> _routes = [];

    public List<Call> Calls { get; } = [];

    /// <summary>Answers requests whose path (under /api/) starts with <paramref name="prefix"/>.</summary>
    public StubHandler On(HttpMethod? method, string prefix, string json, HttpStatusCode status = HttpStatusCode.OK)
        => On(method, prefix, _ => (status, json));

    public StubHandler On(HttpMethod? method, string prefix, Func<Call, (HttpStatusCode, string)> answer)
    {
        _routes.Add((method, prefix, answer));
        return this;
    }

    /// <summary>
    /// The trailing slash makes relative request paths resolve under /api/.
    /// </summary>
    public HttpClient Client() => new(this) { BaseAddress = new Uri("https://api.test/api/") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The body is captured as text for later assertions; requests without content record null.
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(ct);
        var path = request.RequestUri!.PathAndQuery;
        // Stripping the /api/ base lets routes and Path use API-relative paths.
        path = path.StartsWith("/api/") ? path["/api/".Length..] : path.TrimStart('/');
        var call = new Call(request.Method, path, body, request);
        Calls.Add(call);
        // Routes are tried in registration order, so an earlier, shorter prefix shadows a later,
        // longer one.
        foreach (var (method, prefix, answer) in _routes)
        {
            if ((method is null || method == request.Method) && call.Path.StartsWith(prefix, StringComparison.Ordinal))
            {
                var (status, json) = answer(call);
                return new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
            }
        }
        return new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent("{\"message\":\"not found\"}", Encoding.UTF8, "application/json") };
    }
}
