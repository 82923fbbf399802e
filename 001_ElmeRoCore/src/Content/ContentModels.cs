/*
 * Mutable classes that ContentApi deserializes from list and record answers, plus the shapes it
 * serializes into request bodies. Campaign and Audience travel both ways: CampaignInput carries an
 * Audience out, and Campaign reads one back, or is filled from the input when the create answer
 * has no record. Properties have public setters and mostly nullable types, so absent JSON fields
 * stay null or at the defaults given here.
 */
using System.Text.Json.Serialization;

namespace ElmeRo.Core.Content;

// Records read from and sent to the content routes.
public sealed class ContentPlace
{
    public int Id { get; set; }

    public string? Name { get; set; }
}

public sealed class ContentGym
{
    public string? Uuid { get; set; }

    public string? Name { get; set; }
}

// A gym advertisement (name + artwork + link).
public sealed class Advertisement
{
    public int Id { get; set; }

    public string? Name { get; set; }

    public string? Subtitle { get; set; }

    public string? Url { get; set; }

    public string? Phone { get; set; }

    public string? Type { get; set; }

    public string? Gender { get; set; }

    public bool IsActive { get; set; }

    public string? ImageUrl { get; set; }

    public string? GymId { get; set; }

    public ContentGym? Gym { get; set; }

    public ContentPlace? City { get; set; }

    public ContentPlace? Country { get; set; }

    public string? CreatedAt { get; set; }
}

// One track: name + stream URL + artwork.
public sealed class MusicTrack
{
    public int Id { get; set; }

    public string? Name { get; set; }

    public string? MusicUrl { get; set; }

    public string? ImageUrl { get; set; }

    public string? GymId { get; set; }

    public ContentGym? Gym { get; set; }

    public string? Source { get; set; }

    public string? CreatedAt { get; set; }
}

// Who a notification campaign goes to.
public sealed class Audience
{
    /// <summary>
    /// Defaults to AudienceTypes.All.
    /// </summary>
    public string Type { get; set; } = AudienceTypes.All;

    public List<int>? PlayerIds { get; set; }

    public int? Days { get; set; }
}

public static class AudienceTypes
{
    public const string All = "all", Active = "active", Expiring = "expiring", Expired = "expired", Players = "players", Staff = "staff";

    /// <summary>
    /// Fixed order of the six audience types, with All first.
    /// </summary>
    public static readonly IReadOnlyList<string> Ordered = [All, Active, Expiring, Expired, Players, Staff];
}

public sealed class CampaignAuthor
{
    public int Id { get; set; }
    public string? Name { get; set; }
}

public sealed class Campaign
{
    public int Id { get; set; }

    public string? Title { get; set; }

    public string? Body { get; set; }

    public Audience? Audience { get; set; }

    public int? RecipientsCount { get; set; }

    public string? Status { get; set; }

    public string? ScheduledAt { get; set; }

    public string? SentAt { get; set; }

    public string? CreatedAt { get; set; }

    public CampaignAuthor? CreatedBy { get; set; }
}

// What a new campaign is created from; everything else on `Campaign` is the server's.
public sealed class CampaignInput
{
    /// <summary>
    /// Title and Body start as empty strings rather than null, so a fresh input serializes both
    /// fields with values.
    /// </summary>
    public string Title { get; set; } = "";

    public string Body { get; set; } = "";

    public Audience Audience { get; set; } = new();

    /// <summary>
    /// Left out of the JSON body when null rather than sent as `null`.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ScheduledAt { get; set; }
}

// One member in the notifications picker.
public sealed class PlayerOption
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? Phone { get; set; }

    /// <summary>
    /// Uses `#` plus the id when the name is missing, and appends ` · ` and the phone only when the
    /// phone has text: Name null, Id 7, Phone "123" gives "#7 · 123".
    /// </summary>
    public string Label => string.IsNullOrWhiteSpace(Phone) ? (Name ?? $"#{Id}") : $"{Name ?? $"#{Id}"} · {Phone}";
}

// A gym's push scheme: one `numbers` string.
public sealed class PushScheme
{
    public int Id { get; set; }

    public string? Numbers { get; set; }

    public string? GymId { get; set; }

    public int? UsageCount { get; set; }

    public string? CreatedAt { get; set; }
}
