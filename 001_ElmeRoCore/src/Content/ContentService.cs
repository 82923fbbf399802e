using ElmeRo.Core.Api;

namespace ElmeRo.Core.Content;

/// <summary>
/// What the train screens need from the platform shell — bundled so the shared
/// ViewModels take one injection, like <c>MembersServices</c>.
/// </summary>
public sealed class ContentServices(
    IContentApi api,
    IContentPrompts prompts,
    IAudioPlayer audio,
    FeatureFlags flags,
    TimeProvider clock,
    ILibraryApi? library = null)
{
    public IContentApi Api { get; } = api;
    /// <summary>
    /// An explicit library wins; otherwise the content API must also implement ILibraryApi, or
    /// construction throws, so a missing library fails at injection time rather than on first use.
    /// </summary>
    public ILibraryApi Library { get; } = library ?? api as ILibraryApi
        ?? throw new InvalidOperationException("No library API registered");
    public IContentPrompts Prompts { get; } = prompts;
    public IAudioPlayer Audio { get; } = audio;
    public FeatureFlags Flags { get; } = flags;
    public TimeProvider Clock { get; } = clock;
    /// <summary>
    /// Read through Flags on each access, so it follows any change to the flags object rather than
    /// a value captured at construction.
    /// </summary>
    public bool IsV2 => Flags.IsV2;
}

// ── Membership cards ─────────────────────────────────────────────

public sealed class GymCard
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? Price { get; set; }
    public string? Days { get; set; }
    public string? GymId { get; set; }
    public string? CreatedAt { get; set; }
}

// ── Exercise library ─────────────────────────────────────────────

public sealed class LibraryRow
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? Details { get; set; }
    public string? ImageUrl { get; set; }
    public int? MuscleId { get; set; }
    public string? Equipment { get; set; }
    public string? GymId { get; set; }
    public string? CreatedAt { get; set; }
    public string? VideoUrl { get; set; }
}

/// <summary>Who may change the cards and the training content: the staff.</summary>
public static class LibraryAccess
{
    public static bool CanManageCards(Auth.Role? role) => ContentAccess.IsStaff(role);
    public static bool CanManageTraining(Auth.Role? role) => ContentAccess.IsStaff(role);
}
