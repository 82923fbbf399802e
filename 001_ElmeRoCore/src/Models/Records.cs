using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElmeRo.Core.Models;

/// <summary>Subscription card template.</summary>
public sealed class Card
{
    public int Id { get; set; }
    public string? Name { get; set; }
    /// <summary>
    /// Price and Days arrive as strings, so callers must parse them before any arithmetic.
    /// </summary>
    public string? Price { get; set; }
    public string? Days { get; set; }
    public string? GymId { get; set; }
}

public sealed class PlayerRef
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? Phone { get; set; }
    public string? ImageUrl { get; set; }
}

public sealed class StaffRef
{
    public int Id { get; set; }
    public string? Name { get; set; }
}


/// <summary>An "advance" a member owes: a catalog product booked as a debt,
/// with its player and payments.</summary>
public sealed class Debt
{
    public int Id { get; set; }
    public string? Details { get; set; }       // product name/details
    /// <summary>
    /// Money fields are decimal, so sums of payments stay exact to the cent. Null means the field
    /// was absent, not zero.
    /// </summary>
    public decimal? Price { get; set; }
    public decimal? TotalPrice { get; set; }
    public string? GymId { get; set; }
    public int? PlayerId { get; set; }
    public string? CreatedAt { get; set; }     // ISO-8601 datetime
    public PlayerRef? Player { get; set; }
    public List<HandPay>? HandPay { get; set; }
}

/// <summary>A payment recorded against a Debt.</summary>
public sealed class HandPay
{
    public int Id { get; set; }
    public string? Details { get; set; }
    /// <summary>
    /// Price is this one payment. Unlike Debt.Price, it is not the debt's amount.
    /// </summary>
    public decimal? Price { get; set; }          // THIS PAYMENT's amount
    public decimal? OldPrice { get; set; }       // debt remainder before
    public decimal? CurrentPrice { get; set; }   // debt remainder after
    public int? PlayerId { get; set; }
    public int DebtId { get; set; }
    public string? CreatedAt { get; set; }
    public PlayerRef? Player { get; set; }
}

/// <summary>Debt payment joined with its player and parent debt.</summary>
public sealed record HandPayRow(HandPay Pay, PlayerRef? Player, int DebtId, string? DebtDetails);

/// <summary>A generic money-movement row (dashboard finance "entries").</summary>
public sealed class LedgerEntry
{
    public int Id { get; set; }
    public string? Details { get; set; }
    public decimal? Price { get; set; }
    public string? CreatedAt { get; set; }
    public StaffRef? Captain { get; set; }
}

// ---------------------------------------------------------------------------
// /api/v2 — shared types. Debts v2 carry progress, payments v2 carry the
// remaining-before/after trail.
// ---------------------------------------------------------------------------
public sealed class V2Meta
{
    public int CurrentPage { get; set; }
    public int PerPage { get; set; }
    public int? Total { get; set; }
    public int LastPage { get; set; }
}

public sealed class V2List<T>
{
    /// <summary>
    /// Data starts as an empty list, so a response without "data" still iterates as empty. Meta
    /// stays null when it is absent.
    /// </summary>
    public List<T> Data { get; set; } = new();
    public V2Meta? Meta { get; set; }
}

/// <summary>v2 debt row: total/remaining, player, and its payments.</summary>
public sealed class V2Debt
{
    public int Id { get; set; }
    public string? Details { get; set; }
    public decimal? Total { get; set; }
    public decimal? Remaining { get; set; }
    public int? PlayerId { get; set; }
    public PlayerRef? Player { get; set; }
    public string? CreatedAt { get; set; }
    public List<V2Payment>? Payments { get; set; }
}

/// <summary>Minimal debt ref embedded in a v2 payment.</summary>
public sealed class V2DebtRef
{
    public int Id { get; set; }
    public string? Details { get; set; }
    public decimal? Total { get; set; }
    public decimal? Remaining { get; set; }
}

/// <summary>One journal row. remainingBefore/After before/after this row;
/// balanceBefore/After = player's balance at that moment.</summary>
public sealed class V2Payment
{
    public int Id { get; set; }
    public int DebtId { get; set; }
    /// <summary>This movement's signed amount.</summary>
    public decimal? Amount { get; set; }
    public decimal? RemainingBefore { get; set; }
    public decimal? RemainingAfter { get; set; }
    public decimal? BalanceBefore { get; set; }
    public decimal? BalanceAfter { get; set; }
    public string? Details { get; set; }
    public int? PlayerId { get; set; }
    public PlayerRef? Player { get; set; }
    public string? CreatedAt { get; set; }
    public V2DebtRef? Debt { get; set; }
}

/// <summary>Money-movement row. amount is signed (negative = refund).</summary>
public sealed class V2LedgerEntry
{
    public int Id { get; set; }
    public string? Details { get; set; }
    public decimal? Amount { get; set; }
    public decimal? Price { get; set; }
    public StaffRef? CreatedBy { get; set; }
    public StaffRef? RecordedBy { get; set; }
    public string? CreatedAt { get; set; }
}

/// <summary>Finance summary — absent rows stay null (not 0).</summary>
public sealed class V2SumCount { public decimal? Total { get; set; } public int? Count { get; set; } }
public sealed class V2TopDebtor { public PlayerRef? Player { get; set; } public decimal? Remaining { get; set; } public int? DebtsCount { get; set; } }
public sealed class V2DebtsSummary
{
    public decimal? Outstanding { get; set; }
    public int? DebtorsCount { get; set; }
    public decimal? OpenedTotal { get; set; }
    public int? OpenedCount { get; set; }
    public List<V2TopDebtor>? Top { get; set; }
}
public sealed class V2FinanceSummary
{
    public string? From { get; set; }
    public string? To { get; set; }
    public V2SumCount? Subscriptions { get; set; }
    public V2SumCount? Sales { get; set; }
    public V2SumCount? Purchases { get; set; }
    public V2SumCount? Courses { get; set; }
    public V2SumCount? Collected { get; set; }
    public V2DebtsSummary? Debts { get; set; }
    /// <summary>
    /// Net is taken as sent and not recomputed here from the parts, which may themselves be null.
    /// </summary>
    public decimal? Net { get; set; }
}

// ---------------------------------------------------------------------------
// Localized text
// ---------------------------------------------------------------------------

/// <summary>{ar,en} text bundle. JSON accepts a plain string too.</summary>
[JsonConverter(typeof(LocalTextConverter))]
public sealed class LocalText
{
    public string? Ar { get; set; }
    public string? En { get; set; }

    /// <summary>Preferred language first; falls back to the other; else "".</summary>
    public string Pick(string language)
    {
        // Whitespace-only text counts as missing, so a blank preferred value falls through to the
        // other language. Any language other than "en" prefers Arabic. Example: Pick("en") with En
        // = " " and Ar = " مرحبا " returns "مرحبا" trimmed.
        var t = language == "en" ? En : Ar;
        // The fallback tries Ar before En. If both are blank, En is returned and the trim below
        // turns it into "". So the result is never null.
        var val = string.IsNullOrWhiteSpace(t) ? (string.IsNullOrWhiteSpace(Ar) ? En : Ar) : t;
        return val?.Trim() ?? "";
    }

    /// <summary>Builds a bilingual pair ({ar,en}).</summary>
    public static LocalText Of(string ar, string en) => new() { Ar = ar, En = en };
}

/// <summary>Accepts {"ar":"…","en":"…"} or a bare JSON string.</summary>
public sealed class LocalTextConverter : JsonConverter<LocalText>
{
    /// <summary>
    /// The reader must end on the value's last token. Each branch consumes exactly one complete
    /// value, or the serializer fails on the following property.
    /// </summary>
    public override LocalText? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            // A bare string fills both languages, so Pick returns it whatever language is asked
            // for.
            case JsonTokenType.String:
            {
                var s = reader.GetString();
                return new LocalText { Ar = s, En = s };
            }
            case JsonTokenType.StartObject:
            {
                var lt = new LocalText();
                // ParseValue consumes the whole object, nested values included, so the reader ends
                // on its EndObject as the converter contract requires.
                using var doc = JsonDocument.ParseValue(ref reader);
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    // Non-string values are ignored, so a number or null under "ar" leaves that
                    // side null. Unknown keys are also ignored. If a key repeats, the last string
                    // wins.
                    if (prop.Value.ValueKind != JsonValueKind.String) continue;
                    if (prop.NameEquals("ar")) lt.Ar = prop.Value.GetString();
                    else if (prop.NameEquals("en")) lt.En = prop.Value.GetString();
                }
                return lt;
            }
            case JsonTokenType.Null:
                return null;
            default:
                // Numbers, arrays and booleans are skipped as a whole value and read as no text
                // rather than throwing.
                reader.Skip();
                return null;
        }
    }

    /// <summary>
    /// Null sides are written as "". After a write and read, the missing sides become empty
    /// strings, and Pick treats those the same as null.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, LocalText value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("ar", value.Ar ?? "");
        writer.WriteString("en", value.En ?? "");
        writer.WriteEndObject();
    }
}

/// <summary>Weight measurement (trainee-owned).</summary>
public sealed class WeightEntry
{
    public int Id { get; set; }
    public decimal? Weight { get; set; }
    public string? Date { get; set; }              // ISO-8601 date
    public int UserId { get; set; }
}

// Staff / policy / trainee modeling (trainee + captain/manager alignment)
// ---------------------------------------------------------------------------
public sealed class RoleRef
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public LocalText? Label { get; set; }
    public string? Color { get; set; }
    public bool IsSystem { get; set; }
}

public sealed class Member
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? Phone { get; set; }
    public int? RuleId { get; set; }
    public string? GymId { get; set; }
    public int? CityId { get; set; }
    public string? Gender { get; set; }
    public string? Birthday { get; set; }
    public string? CardNumber { get; set; }
    public string? Notes { get; set; }
    public string? ImageUrl { get; set; }
    public string? CreatedAt { get; set; }
    public string? UpdatedAt { get; set; }
    public string? DeletedAt { get; set; }
    public Rule? Rule { get; set; }
    public City? City { get; set; }
    public List<Subscription>? Subscriptions { get; set; }
    public List<Debt>? Debts { get; set; }
    public decimal? Balance { get; set; }
    public RoleRef? Role { get; set; }
}

public sealed class GymRole
{
    public int Id { get; set; }
    /// <summary>
    /// Name defaults to "" so callers can compare it without a null check. Label holds the
    /// localized display text.
    /// </summary>
    public string Name { get; set; } = "";
    public LocalText? Label { get; set; }
    public LocalText? Description { get; set; }
    public string? Color { get; set; }
    public string? Scope { get; set; }
    public bool IsSystem { get; set; }
    /// <summary>
    /// Non-nullable, so a role without a legacy rule id reads as 0.
    /// </summary>
    public int LegacyRuleId { get; set; }
    public int? UsersCount { get; set; }
    public int? PermissionsCount { get; set; }
    public List<string>? Permissions { get; set; }
}

public sealed class CatalogPermission
{
    public string Name { get; set; } = "";
    public string Action { get; set; } = "";
    public string? Scope { get; set; }
}

public sealed class CatalogPage
{
    public string Page { get; set; } = "";
    public LocalText? Label { get; set; }
    public string? Scope { get; set; }
    public List<CatalogPermission> Permissions { get; set; } = new();
}

public sealed class MeV2
{
    public RoleRef? Role { get; set; }
    public List<string>? Permissions { get; set; }
}

// ---------------------------------------------------------------------------
// API-call contract models (write requests / search envelopes)
// ---------------------------------------------------------------------------

/// <summary>Optional profile image for create/update.</summary>
public sealed record ImageFile(string FileName, byte[] Bytes, string ContentType);

/// <summary>Sum and count for a finance list.</summary>
public sealed class SumRow
{
    public decimal? Total { get; set; }
    /// <summary>
    /// Count is not nullable and reads 0 when absent, while Total stays null.
    /// </summary>
    public int Count { get; set; }
}

/// <summary>Snapshot for the expenses screen: purchase, sales, debts, profits,
/// course, and the scalar subscription total.</summary>
public sealed class FinanceTotals
{
    public List<SumRow>? Purchase { get; set; }
    public List<SumRow>? Sales { get; set; }
    public List<SumRow>? Debts { get; set; }
    public decimal? Profits { get; set; }
    public List<SumRow>? Course { get; set; }
    /// <summary>
    /// Subscription is a single total, whereas the other categories are lists of sum rows.
    /// </summary>
    public decimal? Subscription { get; set; }
}

public sealed class CardPurchase
{
    public int CardId { get; set; }
    public decimal? Total { get; set; }
}

/// <summary>Single-item envelope; read .Data.</summary>
public sealed class V2One<T> { public T? Data { get; set; } }

/// <summary>Paged list envelope; read .Data and .Meta.</summary>
public sealed class V2Page<T>
{
    public List<T> Data { get; set; } = new();
    /// <summary>
    /// Unlike V2List, Meta is never null. Its defaults (page 1 of 1, 25 per page, total 0) stand in
    /// when the response omits meta.
    /// </summary>
    public V2PageMeta Meta { get; set; } = new();
}

public sealed class V2PageMeta
{
    public int CurrentPage { get; set; } = 1;
    public int PerPage { get; set; } = 25;
    public int Total { get; set; }
    public int LastPage { get; set; } = 1;
}

public sealed class ApiMessage
{
    public bool Success { get; set; }
    public string? Message { get; set; }
}

// ---------------------------------------------------------------------------
// Auditing. Nested property values stay raw JsonElement.
// ---------------------------------------------------------------------------

/// <summary>One changed field with its old and new value.</summary>
public sealed class AuditChange
{
    public string Field { get; set; } = "";
    /// <summary>
    /// Old and New keep the raw JSON, so a field's value may be a string, number, object or array.
    /// Callers must check ValueKind before reading.
    /// </summary>
    public JsonElement? Old { get; set; }
    public JsonElement? New { get; set; }
}

/// <summary>Record the event is about.</summary>
public sealed class AuditSubject { public string? Type { get; set; } public string? Id { get; set; } public string? Label { get; set; } }

/// <summary>Who did it. `role` is the gym role (null for a player).</summary>
public sealed class AuditCauser { public long Id { get; set; } public string? Name { get; set; } public string? Role { get; set; } public bool Deleted { get; set; } }

/// <summary>What the caller sent about its client. Any field may be null.</summary>
public sealed class AuditClient { public string? Platform { get; set; } public string? Version { get; set; } public string? Device { get; set; } public string? Page { get; set; } }

/// <summary>Session the event is attributed to.</summary>
public sealed class AuditSessionSummary { public long Id { get; set; } public string? Surface { get; set; } public string? Device { get; set; } public string? Os { get; set; } public string? Browser { get; set; } public string? Ip { get; set; } public string? LoginAt { get; set; } }

/// <summary>`old`/`attributes` as dictionaries (verbatim keys).</summary>
public sealed class AuditProperties
{
    /// <summary>
    /// Keys are kept exactly as sent. Values are raw JsonElement, so their shape depends on the
    /// audited record.
    /// </summary>
    public Dictionary<string, JsonElement>? Old { get; set; }
    public Dictionary<string, JsonElement>? Attributes { get; set; }
}

/// <summary>One audit list row.</summary>
public class AuditEntry
{
    public long Id { get; set; }
    public string? Event { get; set; }
    public string? LogName { get; set; }
    public string? Description { get; set; }
    public string? CreatedAt { get; set; }
    public AuditSubject? Subject { get; set; }
    public AuditCauser? Causer { get; set; }
    public string? IpAddress { get; set; }
    public string? Surface { get; set; }
    public AuditClient? Client { get; set; }
    public List<AuditChange>? Changes { get; set; }
}

/// <summary>One audit detail row — list fields plus properties, session and request data.</summary>
public sealed class AuditDetail : AuditEntry
{
    public AuditProperties? Properties { get; set; }
    public AuditSessionSummary? Session { get; set; }
    public string? Route { get; set; }
    public string? Method { get; set; }
    public string? RequestId { get; set; }
    public string? UserAgent { get; set; }
}

/// <summary>Subject type with its count.</summary>
public sealed class AuditTypeCount { public string Type { get; set; } = ""; public int Count { get; set; } }

/// <summary>A causer with its count (`role` null for a player).</summary>
public sealed class AuditActorCount { public long? Id { get; set; } public string? Name { get; set; } public string? Role { get; set; } public int Count { get; set; } }

/// <summary>An IP address with its count.</summary>
public sealed class AuditIpCount { public string Ip { get; set; } = ""; public int Count { get; set; } }

/// <summary>A timeline bucket with its count.</summary>
public sealed class AuditBucket { public string Bucket { get; set; } = ""; public int Count { get; set; } }

/// <summary>Audit facet counts.</summary>
public sealed class AuditFacets
{
    public int Total { get; set; }
    /// <summary>
    /// Keyed by event name with its count. An absent section gives an empty dictionary, not null.
    /// </summary>
    public Dictionary<string, int> Events { get; set; } = new();
    public List<AuditTypeCount> SubjectTypes { get; set; } = new();
    public List<AuditActorCount> Actors { get; set; } = new();
    public List<AuditIpCount> Ips { get; set; } = new();
    public List<AuditBucket> Timeline { get; set; } = new();
}

/// <summary>{value,count,label}. Accepts a bare string too.</summary>
[JsonConverter(typeof(AuditOptionConverter))]
public sealed record AuditOption(string Value, int? Count = null, string? Label = null);

/// <summary>Distinct filter values with their counts.</summary>
public sealed class AuditOptions
{
    public List<AuditOption> SubjectTypes { get; set; } = new();
    public List<AuditOption> Events { get; set; } = new();
    public List<AuditOption> Surfaces { get; set; } = new();
    public List<AuditOption> LogNames { get; set; } = new();
}
