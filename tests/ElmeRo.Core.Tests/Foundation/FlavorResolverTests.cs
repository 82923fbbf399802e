/*
 * Tests how FlavorResolver picks the API flavor and records where the choice came from. The tests
 * show that a valid environment value and a manual override in settings each settle the flavor
 * without asking the server. Otherwise the published flavor is used and saved to settings; if the
 * server gives nothing or times out, the last saved answer is used, and with none saved the flavor
 * is Legacy. A counting source shows whether the server was asked, and it can hang to force the
 * timeout path.
 */
using ElmeRo.Core.Api;
using ElmeRo.Core.Settings;

namespace ElmeRo.Core.Tests.Foundation;

public class FlavorResolverTests
{
    /// <summary>
    /// Returns a fixed answer or null and counts calls; with hang set it waits forever on a token
    /// nothing cancels, so only the resolver's own timeout ends the wait.
    /// </summary>
    private sealed class Published(ApiFlavor? answer, bool hang = false) : IPublishedFlavorSource
    {
        public int Calls { get; private set; }

        public async Task<ApiFlavor?> GetAsync(CancellationToken ct = default)
        {
            Calls++;
            if (hang) await Task.Delay(Timeout.Infinite, CancellationToken.None);
            return answer;
        }
    }

    [Fact]
    public async Task The_environment_wins_and_the_server_is_not_asked()
    {
        var settings = new MemorySettingsStore();
        var source = new Published(ApiFlavor.Legacy);

        // Padding and upper case are accepted: " V2 " resolves to V2 from the environment.
        var resolved = await FlavorResolver.ResolveAsync(settings, source, " V2 ");

        Assert.Equal(new ResolvedFlavor(ApiFlavor.V2, FlavorSource.Environment), resolved);
        Assert.True(resolved.ToFlags().IsV2);
        Assert.Equal(0, source.Calls);
    }

    [Fact]
    public async Task The_published_flavor_is_used_and_remembered_once()
    {
        var settings = new MemorySettingsStore();

        var first = await FlavorResolver.ResolveAsync(settings, new Published(ApiFlavor.V2), null);
        // An unreadable environment value is ignored, so the server is asked again; SaveCount
        // staying 1 shows the same answer is not saved a second time.
        var second = await FlavorResolver.ResolveAsync(settings, new Published(ApiFlavor.V2), "nonsense");

        Assert.Equal(FlavorSource.Published, first.Source);
        Assert.Equal(ApiFlavor.V2, settings.Current.PublishedFlavor);
        Assert.Equal(FlavorSource.Published, second.Source);
        Assert.Equal(1, settings.SaveCount);
    }

    [Fact]
    public async Task A_silent_server_falls_back_to_the_last_answer_then_to_legacy()
    {
        var remembered = new MemorySettingsStore();
        remembered.Current.PublishedFlavor = ApiFlavor.V2;
        var fresh = new MemorySettingsStore();
        var timeout = TimeSpan.FromMilliseconds(50);

        // The hanging source outlasts the 50 ms timeout, so the remembered V2 is used; the fresh
        // store has nothing saved and gets null, so it falls back to Legacy.
        var last = await FlavorResolver.ResolveAsync(remembered, new Published(null, hang: true), null, timeout);
        var none = await FlavorResolver.ResolveAsync(fresh, new Published(null), null, timeout);

        Assert.Equal(new ResolvedFlavor(ApiFlavor.V2, FlavorSource.LastPublished), last);
        Assert.Equal(new ResolvedFlavor(ApiFlavor.Legacy, FlavorSource.Default), none);
        Assert.False(none.ToFlags().IsV2);
    }

    [Fact]
    public async Task A_manual_override_beats_the_server()
    {
        var settings = new MemorySettingsStore();
        settings.Current.FlavorOverride = ApiFlavor.Legacy;
        var source = new Published(ApiFlavor.V2);

        var resolved = await FlavorResolver.ResolveAsync(settings, source, null);

        Assert.Equal(FlavorSource.ManualOverride, resolved.Source);
        Assert.Equal(0, source.Calls);
    }

    /// <summary>
    /// Only the text values v2 and legacy under api_flavor map to a flavor; a number there, or
    /// input that is not JSON, yields null.
    /// </summary>
    [Theory]
    [InlineData("{\"api_flavor\":\"v2\"}", ApiFlavor.V2)]
    [InlineData("{\"api_flavor\":\"legacy\"}", ApiFlavor.Legacy)]
    [InlineData("{\"api_flavor\":2}", null)]
    [InlineData("not json", null)]
    public void The_published_file_is_read_by_its_one_key(string json, ApiFlavor? expected)
        => Assert.Equal(expected, FlavorResolver.ParsePublished(json));
}
