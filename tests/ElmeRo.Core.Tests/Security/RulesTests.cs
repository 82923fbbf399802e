/*
 * Unit tests for the pure rule helpers behind the security and account pages: audit presets, CSV
 * toggling, value masking and diffs, new-password checks and strength, and coordinate parsing and
 * validation. Expected errors are given as localizer keys and turned into English text by L, so
 * each case compares the exact message the helper returns.
 */
using System.Text.Json;
using ElmeRo.Core.Account;
using ElmeRo.Core.Models;
using ElmeRo.Core.Security;
using ElmeRo.Core.Localization;

namespace ElmeRo.Core.Tests.Security;

public class RulesTests
{
    private static readonly Localizer Loc = new(Localizer.English);

    /// <summary>
    /// Maps an expected key to its English text, filling the two messages that take a number: the
    /// password minimum from ProfileMath and the latitude limit of 90 that the coordinate cases
    /// pass.
    /// </summary>
    private static string? L(string? key) => key switch
    {
        null => null,
        "Profile_ErrPasswordMin" => Loc.Format(key, ProfileMath.PasswordMin),
        "GymProfile_ErrCoordinate" => Loc.Format(key, 90),
        _ => Loc[key],
    };

    [Fact]
    public void Audit_presets_replace_the_whole_filter_set()
    {
        var presets = AuditMath.Presets("2026-11-15").ToDictionary(p => p.Key, p => p.Filters);

        // The presets come in this fixed order, and "all" carries no filters at all.
        Assert.Equal(["all", "today", "deletions", "signIns", "security", "passwords"], presets.Keys);
        Assert.Empty(presets["all"]);
        Assert.Equal("2026-11-15", presets["today"]["from"]);
        Assert.Equal("deleted", presets["deletions"]["event"]);
        Assert.Equal("security", presets["security"]["log_name"]);
        Assert.Equal("password", presets["passwords"]["field"]);
        // Toggling removes a value that is already in the list and appends one that is not.
        Assert.Equal("login", AuditMath.ToggleCsv("login,login_failed", "login_failed"));
        Assert.Equal("login,deleted", AuditMath.ToggleCsv("login", "deleted"));
    }

    /// <summary>
    /// "spin_count" contains "pin" yet is not masked, so masking by name is not a plain substring
    /// match, while "notes" is masked only because its value is the mask itself.
    /// </summary>
    [Theory]
    [InlineData("password", "\"x\"", true)]
    [InlineData("pin", "\"1234\"", true)]
    [InlineData("spin_count", "3", false)]
    [InlineData("notes", "\"••••••\"", true)]
    public void Audit_values_are_masked_by_field_name_or_by_the_mask_itself(string field, string json, bool masked)
        => Assert.Equal(masked, AuditMath.IsMasked(field, JsonDocument.Parse(json).RootElement));

    [Fact]
    public void An_audit_diff_without_server_changes_compares_old_and_new_and_skips_updated_at()
    {
        // Clone makes the element usable after its parsed document is gone.
        JsonElement J(string s) => JsonDocument.Parse(s).RootElement.Clone();
        var entry = new AuditDetail
        {
            Properties = new AuditProperties
            {
                Old = new() { ["name"] = J("\"a\""), ["price"] = J("1"), ["updated_at"] = J("\"x\""), ["gone"] = J("2") },
                Attributes = new() { ["name"] = J("\"b\""), ["price"] = J("1"), ["updated_at"] = J("\"y\"") },
            },
        };

        // "price" is equal on both sides and "updated_at" is always skipped, which leaves "name",
        // changed from "a" to "b", and "gone", which has no new value.
        var diff = AuditMath.DiffOf(entry);

        Assert.Equal(["name", "gone"], diff.Select(c => c.Field));
        Assert.Equal(("\"a\"", "\"b\""), (diff[0].Old?.GetRawText(), diff[0].New?.GetRawText()));
        Assert.Null(diff[1].New);
    }

    /// <summary>
    /// "abc" equal to the current password still fails on length, so the minimum is checked before
    /// the same-as-current rule.
    /// </summary>
    [Theory]
    [InlineData(null, "cur", "Profile_ErrNewRequired")]
    [InlineData("abc12", "cur", "Profile_ErrPasswordMin")]
    [InlineData("abc", "abc", "Profile_ErrPasswordMin")]
    [InlineData("secret1", "secret1", "Profile_ErrSameAsCurrent")]
    [InlineData("secret2", "secret1", null)]
    public void A_new_password_needs_six_characters_and_a_change(string? password, string current, string? error)
        => Assert.Equal(L(error), ProfileMath.ValidateNew(password, current, Loc));

    /// <summary>
    /// "ABCDEFGH1" scores 2, for length and a digit, because one case alone is not mixed;
    /// "abcdefgh" gets only the length point.
    /// </summary>
    [Theory]
    [InlineData("", 0)]
    [InlineData("abcdefgh", 1)]
    [InlineData("abcdef1!", 3)]
    [InlineData("Abcdefg1!", 4)]
    [InlineData("ABCDEFGH1", 2)]
    public void Password_strength_counts_length_mixed_case_digit_and_symbol(string password, int score)
        => Assert.Equal(score, ProfileMath.Strength(password));

    /// <summary>
    /// A comma and the Arabic decimal mark with Arabic-Indic digits both read as 30.5, a malformed
    /// "30." gives NaN, and empty text gives null.
    /// </summary>
    [Theory]
    [InlineData("30,5", 30.5)]
    [InlineData("٣٠٫٥", 30.5)]
    [InlineData("30.", double.NaN)]
    [InlineData("", null)]
    public void Coordinates_are_read_with_any_decimal_mark(string text, double? value)
        => Assert.Equal(value, GymProfileMath.ParseCoordinate(text));

    /// <summary>
    /// Both empty is fine, a lone longitude needs its latitude, 91 and unreadable text share the
    /// range error, and -90 sits on the allowed edge.
    /// </summary>
    [Theory]
    [InlineData("", "", null)]
    [InlineData("", "44", "GymProfile_ErrBothCoordinates")]
    [InlineData("91", "44", "GymProfile_ErrCoordinate")]
    [InlineData("x", "44", "GymProfile_ErrCoordinate")]
    [InlineData("-90", "44", null)]
    public void A_latitude_needs_its_partner_and_a_range(string lat, string lng, string? error)
        => Assert.Equal(L(error), GymProfileMath.ValidateCoordinate(lat, lng, 90, Loc));
}
