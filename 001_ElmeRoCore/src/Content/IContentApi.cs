using ElmeRo.Core.Models;

namespace ElmeRo.Core.Content;

/// <summary>
/// Advertisements, promo music, notifications and Focus numbers — two generations of the
/// API, one screen contract.
/// </summary>
public interface IContentApi
{
    /// <summary>True when the <c>api/v2/ui</c> endpoints are live and must be used.</summary>
    bool IsV2 { get; }

    // ----- Advertisements -----

    /// <summary>Page of the caller's gym's ads — 20 per page.</summary>
    Task<ContentPage<Advertisement>> GetAdvertisementsAsync(ContentQuery query, CancellationToken ct = default);

    /// <summary>Create an ad.</summary>
    Task CreateAdvertisementAsync(FormBody body, CancellationToken ct = default);

    /// <summary>Update an ad; the upload replaces the file.</summary>
    Task UpdateAdvertisementAsync(int id, FormBody body, CancellationToken ct = default);

    /// <summary>Delete an ad.</summary>
    Task DeleteAdvertisementAsync(int id, CancellationToken ct = default);

    // ----- Promo music -----

    /// <summary>Page of promo music, server-sorted, 20 per page.</summary>
    Task<ContentPage<MusicTrack>> GetMusicAsync(ContentQuery query, CancellationToken ct = default);

    /// <summary>Create a promo-music row and upload the file.</summary>
    Task CreateMusicAsync(FormBody body, CancellationToken ct = default);

    /// <summary>Update promo music.</summary>
    Task UpdateMusicAsync(int id, FormBody body, CancellationToken ct = default);

    /// <summary>Delete promo music.</summary>
    Task DeleteMusicAsync(int id, CancellationToken ct = default);

    // ----- Notifications -----

    /// <summary>
    /// Notify the caller's own gym. Returns the message id.
    /// </summary>
    Task<string> SendToMyGymAsync(string title, string message, CancellationToken ct = default);

    /// <summary>Schedule a campaign.</summary>
    Task<Campaign> CreateCampaignAsync(CampaignInput input, CancellationToken ct = default);

    /// <summary>Page of campaigns with lifecycle, timing, audience and last send.</summary>
    Task<ContentPage<Campaign>> GetCampaignsAsync(ContentQuery query, CancellationToken ct = default);

    /// <summary>Cancel a scheduled campaign before it reaches a terminal state.</summary>
    Task CancelCampaignAsync(int id, CancellationToken ct = default);

    /// <summary>Players for the targeting picker.</summary>
    Task<IReadOnlyList<PlayerOption>> SearchPlayersAsync(string search, CancellationToken ct = default);

    // ----- Focus numbers / pushes -----

    /// <summary>Page of Focus arrays, 20 per page.</summary>
    Task<ContentPage<PushScheme>> GetPushesAsync(ContentQuery query, CancellationToken ct = default);

    /// <summary>Add a Focus array.</summary>
    Task CreatePushAsync(string numbers, CancellationToken ct = default);

    /// <summary>Update one Focus array's numbers.</summary>
    Task UpdatePushAsync(int id, string numbers, CancellationToken ct = default);

    /// <summary>Delete a Focus array (<paramref name="force"/> sends the legacy mode-1 target).</summary>
    Task DeletePushAsync(int id, bool force = false, CancellationToken ct = default);
}
