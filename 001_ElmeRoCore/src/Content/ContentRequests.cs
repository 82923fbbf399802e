using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;

namespace ElmeRo.Core.Content;

/// <summary>
/// One page of a content list. Every v2 list comes back in this shape:
/// <c>{ rows, page, lastPage, total, perPage }</c>.
/// </summary>
public sealed record ContentPage<T>(
    IReadOnlyList<T> Rows,
    int Page,
    int LastPage,
    int Total,
    int PerPage)
{
    /// <summary>
    /// An empty page still reports page 1 of 1 with the default page size, so pagers never see zero
    /// pages.
    /// </summary>
    public static ContentPage<T> Empty { get; } = new(Array.Empty<T>(), 1, 1, 0, 25);
}

/// <summary>Query state for a list screen.</summary>
public sealed record ContentQuery
{
    public int Page { get; init; } = 1;
    public int PerPage { get; init; } = 25;

    /// <summary>
    /// The server's raw sort token — the full on-the-wire field name, e.g. `-created_at`, `calories`, `-price`, `name`.
    /// </summary>
    public string? Sort { get; init; } = "-created_at";

    public string? Search { get; init; }

    /// <summary>
    /// Extra filter query params sent as `filter[key]`. Screen-specific filters like the meals
    /// `plan_category` go here.
    /// </summary>
    public IReadOnlyDictionary<string, string> Filters { get; init; } = new Dictionary<string, string>();
}

/// <summary>An uploaded image / audio file: name + length + an opener for the bytes (streamed lazily at send).</summary>
public sealed class UploadFile
{
    public UploadFile(string fileName, long length, Func<Stream> open)
    {
        FileName = fileName;
        Length = length;
        Open = open;
    }

    public string FileName { get; }
    public long Length { get; }
    public Func<Stream> Open { get; }
    public string Extension => Path.GetExtension(FileName).TrimStart('.').ToLowerInvariant();

    public static UploadFile FromPath(string path)
    {
        var info = new FileInfo(path);
        return new UploadFile(info.Name, info.Length, () => File.OpenRead(path));
    }
}

/// <summary>
/// The forms post multipart/form-data — text fields plus optional file parts — so the builders produce that
/// shape instead of a serializer. The last occurrence of a repeated field wins.
/// </summary>
public sealed class FormBody
{
    private readonly List<(string Name, string? Value, UploadFile? File)> _parts = new();
    public IReadOnlyList<(string Name, string? Value, UploadFile? File)> Parts => _parts;

    public FormBody Text(string name, string value)
    {
        _parts.Add((name, value, null));
        return this;
    }

    public FormBody Bool(string name, bool value) => Text(name, value ? "1" : "0");

    public FormBody File(string name, UploadFile file)
    {
        _parts.Add((name, null, file));
        return this;
    }

    /// <summary>The last text value for a field.</summary>
    public string? this[string name] => _parts.LastOrDefault(p => p.Name == name).Value;
    public bool Has(string name) => _parts.Any(p => p.Name == name);
    /// <summary>
    /// Returns the last part with this name. If that part is text, the result is null even when an
    /// earlier part held a file.
    /// </summary>
    public UploadFile? FileOf(string name) => _parts.LastOrDefault(p => p.Name == name).File;
}

/// <summary>Thrown by delete on used entities — the server's "in use" answer (with an optional count).</summary>
public sealed class InUseException : Exception
{
    public InUseException(string? message, int? count) : base(message)
    {
        ServerMessage = message ?? "";
        Count = count;
    }

    public string ServerMessage { get; }
    public int? Count { get; }
}

/// <summary>
/// The admin app's staff gate: super admin, admin and gym trainer roles.
/// </summary>
public static class ContentAccess
{
    public static bool IsGymAdmin(Role? role) => role is Role.Dev or Role.Admin;

    public static bool IsStaff(Role? role) => role is Role.Dev or Role.Admin or Role.Captain;

    /// <summary>
    /// Before v2 every staff role may view ads; on v2 only the admin roles can. Managing ads or
    /// music needs v2 and an admin role.
    /// </summary>
    public static bool CanViewAds(Role? role, bool v2) => !v2 ? IsStaff(role) : IsGymAdmin(role);
    public static bool CanManageAds(Role? role, bool v2) => v2 && IsGymAdmin(role);
    public static bool CanManageMusic(Role? role, bool v2) => v2 && IsGymAdmin(role);
    public static bool CanSendNotifications(Role? role) => IsStaff(role);
    /// <summary>
    /// Campaigns need v2 but stay open to gym trainers, unlike ads and music.
    /// </summary>
    public static bool CanUseCampaigns(Role? role, bool v2) => v2 && IsStaff(role);
    public static bool CanManagePushes(Role? role) => IsStaff(role);
}

/// <summary>Presentation helpers shared by the content screens: text trims, url and upload checks,
/// plus the admin's date/time rendering (YYYY-MM-DD, appointments "YYYY-MM-DD HH:MM").</summary>
public static class ContentText
{
    public const int MaxText = 255;
    /// <summary>
    /// 20 MiB = 20,971,520 bytes. A file of exactly this size still passes TooBig.
    /// </summary>
    public const long MaxUploadBytes = 20 * 1024 * 1024;

    // The mobile url gate.
    private static readonly Regex HttpUrl = new(@"^https?://[^\s/$.?#].[^\s]*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static string ToAsciiDigits(string? value)
    {
        // Null becomes "" and empty stays empty, so callers can Trim the result without a null
        // check.
        if (string.IsNullOrEmpty(value)) return value ?? "";
        var sb = new StringBuilder(value.Length);
        foreach (var c in value)
        {
            // Arabic-Indic (U+0660–0669) and Extended Arabic-Indic (U+06F0–06F9) digits map by
            // offset. For example, U+0663 becomes '3' and U+06F7 becomes '7'. Every other
            // character passes through.
            if (c >= '\u0660' && c <= '\u0669') sb.Append((char)('0' + (c - '\u0660')));
            else if (c >= '\u06f0' && c <= '\u06f9') sb.Append((char)('0' + (c - '\u06f0')));
            else sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Whitespace-only or null input is rejected before the regex runs, and surrounding spaces are
    /// ignored.
    /// </summary>
    public static bool IsHttpUrl(string? value) => !string.IsNullOrWhiteSpace(value) && HttpUrl.IsMatch(value.Trim());

    /// <summary>
    /// Keeps the first 10 characters, the YYYY-MM-DD part of an ISO timestamp. Shorter values come
    /// back whole and empty gives "—".
    /// </summary>
    public static string Date(string? value) => string.IsNullOrEmpty(value) ? "—" : value.Length > 10 ? value[..10] : value;

    /// <summary>`YYYY-MM-DD HH:MM` from an ISO datetime; anything else comes back unchanged.</summary>
    public static string DateTimeText(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "—";
        // Accepts a 'T' or a space between date and time. Seconds and zone are dropped, so
        // "2020-01-02T03:04:05Z" gives "2020-01-02 03:04".
        var m = Regex.Match(value, @"^(\d{4}-\d{2}-\d{2})[T ](\d{2}:\d{2})");
        return m.Success ? $"{m.Groups[1].Value} {m.Groups[2].Value}" : value;
    }

    public static bool TooBig(UploadFile f) => f.Length > MaxUploadBytes;
}

// ---------------------------------------------------------------------------------------------------
// Shared value shapes and validation.

/// <summary>Ads form values (add and edit share validation and payload).</summary>
public sealed record AdFormValues(
    string Name,
    string Subtitle,
    string Url,
    string Phone,
    string Type,
    string Gender,
    bool IsActive,
    UploadFile? Image);

public static class AdRules
{
    public static readonly IReadOnlyList<string> Genders = new[] { "male", "female", "both" };
    public static readonly IReadOnlyList<string> ImageExtensions = new[] { "jpeg", "png", "jpg", "gif", "svg", "webp" };
    private static readonly string[] Clearable = { "subtitle", "url", "phone" };
    private static readonly Regex PhonePattern = new(@"^\+?[0-9\s-]{3,20}$", RegexOptions.CultureInvariant);

    /// <summary>`Country · City` place line, null when none.</summary>
    public static string? Place(Advertisement ad)
    {
        var parts = new[] { ad.Country?.Name, ad.City?.Name }.Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
        return parts.Length > 0 ? string.Join(" · ", parts) : null;
    }

    /// <summary>Platform/gym chip — platform only when neither gym_id nor gym.uuid is present.</summary>
    public static bool IsPlatform(Advertisement ad) =>
        string.IsNullOrEmpty(ad.GymId) && string.IsNullOrEmpty(ad.Gym?.Uuid);

    /// <summary>
    /// Trimmed length is checked, so whitespace-only counts as missing and padding does not count
    /// toward the 255 limit.
    /// </summary>
    public static string? ValidateName(string v) =>
        v.Trim().Length == 0 ? "Ads_ErrNameRequired" : v.Trim().Length > ContentText.MaxText ? "Content_ErrTooLong" : null;

    public static string? ValidateType(string v) =>
        v.Trim().Length == 0 ? "Ads_ErrTypeRequired" : v.Trim().Length > ContentText.MaxText ? "Content_ErrTooLong" : null;

    public static string? ValidateGender(string? v) => v is null || !Genders.Contains(v) ? "Ads_ErrGenderRequired" : null;

    public static string? ValidateSubtitle(string v) => v.Trim().Length > ContentText.MaxText ? "Content_ErrTooLong" : null;

    public static string? ValidateUrl(string v)
    {
        var t = v.Trim();
        // An empty url is allowed because url is optional. The length is checked before the
        // pattern.
        if (t.Length == 0) return null;
        if (t.Length > ContentText.MaxText) return "Content_ErrTooLong";
        return ContentText.IsHttpUrl(t) ? null : "Content_ErrUrlInvalid";
    }

    public static string? ValidatePhone(string v)
    {
        var t = ContentText.ToAsciiDigits(v).Trim();
        // Empty means no phone. Otherwise it allows an optional leading '+' and 3–20 digits,
        // spaces or hyphens.
        if (t.Length == 0) return null;
        return PhonePattern.IsMatch(t) ? null : "Ads_ErrPhoneInvalid";
    }

    public static string? ValidateImage(UploadFile? f, IReadOnlyList<string> extensions)
    {
        if (f is null) return null;
        // The extension is lowercased without its dot, so "Photo.PNG" matches "png".
        if (!extensions.Contains(f.Extension)) return "Content_ErrImageType";
        return ContentText.TooBig(f) ? "Content_ErrFileTooBig" : null;
    }

    /// <summary>
    /// Builds the ad form parts. On edit, an empty string is sent for a cleared optional field that had a value,
    /// so the server clears it.
    /// </summary>
    public static FormBody ToBody(AdFormValues v, Advertisement? editing)
    {
        var body = new FormBody();
        string? Original(string key) => key switch
        {
            "subtitle" => editing?.Subtitle,
            "url" => editing?.Url,
            "phone" => editing?.Phone,
            _ => null
        };

        // A non-empty trimmed value is always sent. An empty one is sent as "" only on edit, only
        // for subtitle, url or phone, and only when the original had a value. Otherwise the field
        // is left out, so the server keeps its current value.
        void Add(string key, string? value)
        {
            var trimmed = value?.Trim() ?? "";
            if (trimmed.Length > 0) body.Text(key, trimmed);
            else if (editing is not null && Clearable.Contains(key) && !string.IsNullOrEmpty(Original(key)))
                body.Text(key, "");
        }

        Add("name", v.Name);
        Add("subtitle", v.Subtitle);
        Add("url", v.Url);
        // Phone digits are folded to ASCII before Add trims and sends them, so the sent value
        // matches what ValidatePhone checked.
        Add("phone", ContentText.ToAsciiDigits(v.Phone));
        Add("type", v.Type);
        // Gender is sent untrimmed and only when set; ValidateGender requires one of the exact
        // Genders values.
        if (!string.IsNullOrEmpty(v.Gender)) body.Text("gender", v.Gender);
        // is_active is always sent, as "1" or "0", so saving an edit never leaves the active flag
        // unspecified.
        body.Bool("is_active", v.IsActive);
        if (v.Image is not null) body.File("image", v.Image);
        return body;
    }
}

/// <summary>Music track (add and edit share validation and payload).</summary>
public static class MusicRules
{
    public static readonly IReadOnlyList<string> ImageExtensions = new[] { "png", "jpg", "jpeg", "webp" };

    /// <summary>Whether the track is an uploaded file: by its source when set, else by a /storage/musics/ url.</summary>
    public static bool IsUploaded(MusicTrack? m) => !string.IsNullOrEmpty(m?.Source)
        ? m!.Source == "file"
        : m?.MusicUrl?.Contains("/storage/musics/", StringComparison.Ordinal) == true;

    /// <summary>Platform chip — no gym_id and no gym.</summary>
    public static bool IsPlatform(MusicTrack m) => string.IsNullOrEmpty(m.GymId) && string.IsNullOrEmpty(m.Gym?.Uuid);

    public static string? ValidateName(string v) =>
        v.Trim().Length == 0 ? "Music_ErrNameRequired" : v.Trim().Length > ContentText.MaxText ? "Content_ErrTooLong" : null;

    /// <summary>fromFile = the file option is chosen; editing leaves the replace field optional.</summary>
    public static string? ValidateFile(UploadFile? f, bool fromFile, bool editing)
    {
        if (!fromFile) return null;
        // On edit with the file option chosen, no new file means the stored track is kept.
        if (f is null) return editing ? null : "Music_ErrTrackRequired";
        // Only .mp3, case-insensitively, by file name and not by content.
        if (f.Extension != "mp3") return "Music_ErrMp3Only";
        return ContentText.TooBig(f) ? "Content_ErrFileTooBig" : null;
    }

    public static string? ValidateUrl(string v, bool fromFile, bool editing)
    {
        if (fromFile) return null;
        if (v.Trim().Length == 0) return editing ? null : "Music_ErrTrackRequired";
        // The url is tested untrimmed, but IsHttpUrl trims it itself, so padded input still
        // passes.
        return ContentText.IsHttpUrl(v) ? null : "Content_ErrUrlInvalid";
    }

    /// <summary>Music form parts: name always; url only when not a file (and only when non-empty); music/image when picked.</summary>
    public static FormBody ToBody(string name, bool fromFile, UploadFile? music, string url, UploadFile? image)
    {
        var body = new FormBody().Text("name", name.Trim());
        // With the file option chosen but no file picked (allowed on edit), no music part is sent
        // at all.
        if (fromFile && music is not null) body.File("music", music);
        // Either music or url is sent, never both, chosen by fromFile.
        if (!fromFile && url.Trim().Length > 0) body.Text("url", url.Trim());
        if (image is not null) body.File("image", image);
        return body;
    }
}
