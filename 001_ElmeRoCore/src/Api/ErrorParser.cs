/*
 * Turns an HTTP status and an optional error body into an ApiException. A JSON body is read for a
 * message, a code and per-field string arrays, taken from a nested "errors" object or from
 * top-level array properties. Classify then picks the kind mainly from the status, letting two
 * exact messages override a 5xx.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace ElmeRo.Core.Api;

/// <summary>Maps HTTP status codes + problem-wire bodies to <see cref="ApiException"/>.</summary>
public static class ErrorParser
{
    public static ApiException Parse(int status, string body)
    {
        string? msg = null;
        string? code = null;
        var fields = new Dictionary<string, string[]>();

        try
        {
            // A blank or non-JSON body leaves the message null and the fields empty, so only the
            // status decides the kind.
            if (!string.IsNullOrWhiteSpace(body))
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                // Only object and bare-string roots are read; arrays and numbers contribute
                // nothing.
                switch (root.ValueKind)
                {
                    case JsonValueKind.Object:
                        foreach (var p in root.EnumerateObject())
                        {
                            // Names match case-sensitively, and the branches are chained, so a
                            // "message" whose value is an array falls through to the last branch
                            // and is stored as a field named "message".
                            if (p.NameEquals("message") && p.Value.ValueKind == JsonValueKind.String)
                                msg = p.Value.GetString();
                            else if (p.NameEquals("code") && p.Value.ValueKind == JsonValueKind.String)
                                code = p.Value.GetString();
                            else if (p.NameEquals("errors") && p.Value.ValueKind == JsonValueKind.Object)
                            {
                                foreach (var f in p.Value.EnumerateObject()) AddField(fields, f);
                            }
                            else if (p.Value.ValueKind == JsonValueKind.Array)
                            {
                                // V2-shaped bags: { VALIDATION: ["..."], BUSINESS: ["..."] }
                                AddField(fields, p);
                            }
                        }
                        break;
                    case JsonValueKind.String:
                        msg = root.GetString();
                        break;
                }
            }
        }
        catch (JsonException)
        {
            // Non-JSON error bodies are fine — the status code decides the kind.
        }

        return new ApiException(Classify(status, msg), status, msg, fields) { Code = code };
    }

    /// <summary>
    /// Non-string elements are dropped, and a property with no strings adds no entry.
    /// {"email":["taken",3]} gives fields["email"] = ["taken"]; a later property with the same name
    /// overwrites an earlier one.
    /// </summary>
    private static void AddField(Dictionary<string, string[]> fields, JsonProperty prop)
    {
        if (prop.Value.ValueKind != JsonValueKind.Array) return;
        string[] values = [.. prop.Value.EnumerateArray()
            .Where(x => x.ValueKind == JsonValueKind.String)
            .Select(x => x.GetString()!)];
        if (values.Length > 0) fields[prop.Name] = values;
    }

    private static ApiErrorKind Classify(int status, string? message)
    {
        // A 5xx carrying one of these messages is really an auth or throttling failure.
        if (status >= 500)
        {
            // The comparison is exact and ordinal. A 503 carrying "Unauthenticated." becomes
            // Unauthorized, but "unauthenticated." stays Server.
            if (string.Equals(message, "Unauthenticated.", StringComparison.Ordinal)) return ApiErrorKind.Unauthorized;
            if (string.Equals(message, "Too Many Attempts.", StringComparison.Ordinal)) return ApiErrorKind.TooManyRequests;
        }

        // 402 and any unlisted 4xx map to Unknown.
        return status switch
        {
            400 or 422 => ApiErrorKind.Validation,
            401 => ApiErrorKind.Unauthorized,
            402 => ApiErrorKind.Unknown,
            403 => ApiErrorKind.Forbidden,
            404 => ApiErrorKind.NotFound,
            409 => ApiErrorKind.Conflict,
            429 => ApiErrorKind.TooManyRequests,
            >= 500 => ApiErrorKind.Server,
            _ => ApiErrorKind.Unknown,
        };
    }
}
