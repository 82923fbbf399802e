using System.Net.Http;
using System.Text.Json;
using ElmeRo.Core.Api;

namespace ElmeRo.Core.Settings;

/// <summary>Which API world a client should speak, and where that decision came from.</summary>
public sealed record ResolvedFlavor(ApiFlavor Flavor, FlavorSource Source)
{
    // Policies key on concrete flavors, so every client derives them here.
    public FeatureFlags ToFlags() => new(Flavor);
}

/// <summary>Reads the one authoritative source: the flavor the server publishes.</summary>
public sealed class PublishedFlavorClient : IPublishedFlavorSource
{
    private HttpClient http;
    private string url;
    public PublishedFlavorClient(HttpClient http, string url = "https://downloads.example/downloads/windows/config.json")
    { this.http = http; this.url = url; }

    public async Task<ApiFlavor?> GetAsync(CancellationToken ct = default)
    {
        try
        {
            using var response = await http.GetAsync(url, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            return FlavorResolver.ParsePublished(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or OperationCanceledException or InvalidOperationException)
        {
            return null; // offline or slow: fall through to the cached fallback
        }
    }
}

public static class FlavorResolver
{
    public const string EnvironmentVariable = "ELMERO_API_FLAVOR";

    // How long the server is asked before the cached fallback answers instead.
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(3);

    public static async Task<ResolvedFlavor> ResolveAsync(
        ISettingsStore settings, IPublishedFlavorSource source,
        string? environmentValue, TimeSpan? timeout = null)
    {
        var s = settings.Current;
        ApiFlavor? published = null;

        // The server is asked only when neither the environment nor a manual override will win
        // anyway.
        if (Parse(environmentValue) is null && s.FlavorOverride is null)
        {
            using var cts = new CancellationTokenSource(timeout ?? DefaultTimeout);
            try
            {
                // Timeout applies even when the source ignores cancellation.
                var fetch = source.GetAsync(cts.Token);
                // The infinite delay ends only when the token fires, so whichever finishes first
                // decides; a late fetch is abandoned and published stays null.
                if (await Task.WhenAny(fetch, Task.Delay(Timeout.Infinite, cts.Token)).ConfigureAwait(false) == fetch)
                    published = await fetch.ConfigureAwait(false);
            }
            catch (Exception) { }

            // Remember the last answer for the next launch — but only write
            // the file when that actually changes, so warm starts stay free.
            if (published is not null && s.PublishedFlavor != published)
            {
                s.PublishedFlavor = published;
                // A failed save must not stop resolution; the in-memory value still applies this
                // run.
                try { settings.Save(); } catch (Exception) { }
            }
        }

        return Resolve(environmentValue, s.FlavorOverride, published, s.PublishedFlavor);
    }

    /// <summary>
    /// Case and surrounding space are ignored, so " V2 " gives V2; anything unrecognized, including
    /// null, gives null.
    /// </summary>
    public static ApiFlavor? Parse(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "v2" or "2" => ApiFlavor.V2,
        "legacy" or "v1" or "1" => ApiFlavor.Legacy,
        _ => null,
    };

    // The published file shape, owned here once: every client and the probe
    // read the same key, so the shape cannot drift.
    public static ApiFlavor? ParsePublished(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Only an object with a string api_flavor counts; a number or missing key yields null
            // rather than a guess.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("api_flavor", out var flavor)
                && flavor.ValueKind == JsonValueKind.String
                    ? Parse(flavor.GetString()) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // Most to least deliberate; Default is reached only with nothing recorded,
    // and only v1 is trusted there.
    public static ResolvedFlavor Resolve(
        string? environmentValue, ApiFlavor? manualOverride = null,
        ApiFlavor? published = null, ApiFlavor? lastPublished = null) =>
        Parse(environmentValue) is { } env ? new(env, FlavorSource.Environment)
        : manualOverride is { } over ? new(over, FlavorSource.ManualOverride)
        : published is { } pub ? new(pub, FlavorSource.Published)
        : lastPublished is { } last ? new(last, FlavorSource.LastPublished)
        : new(ApiFlavor.Legacy, FlavorSource.Default);
}
