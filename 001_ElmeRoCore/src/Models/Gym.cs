using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElmeRo.Core.Models;

/// <summary>
/// A localized text stored as {"ar":…,"en":…}. 'en'/'ar' alike may be null
/// or empty (see Localized.In).
/// </summary>
[JsonConverter(typeof(LocalizedConverter))]
public sealed class Localized
{
    public string? Ar { get; set; }

    public string? En { get; set; }

    /// <summary>The given-language value, falling back to the other language —
    /// coalesced to an empty string so a value never surfaces as null.</summary>
    public string In(string language)
    {
        // Trim at the value producer so a whitespace-only localized string
        // ({"ar"/"en": "   "}) collapses to "" and pairs with
        // string.IsNullOrWhiteSpace checks in every view (listings, edit
        // sheets).
        var value = language == "ar" ? Ar : En;
        // The fallback language is used only when the requested one is null, empty or whitespace.
        var other = language == "ar" ? En : Ar;
        // Example: Ar "  ", En " Gym " gives "Gym" for "ar"; both null gives "". Any language
        // other than "ar" reads En first.
        return (string.IsNullOrWhiteSpace(value) ? (other ?? "") : value).Trim();
    }
}

public sealed class LocalizedConverter : JsonConverter<Localized>
{
    public override Localized? Read(ref Utf8JsonReader reader,
        Type typeToConvert, JsonSerializerOptions options)
    {
        // A bare JSON string is accepted as well as the object form.
        if (reader.TokenType == JsonTokenType.String)
        {
            // A plain string fills both languages.
            var text = reader.GetString();
            return new Localized { Ar = text, En = text };
        }
        // Numbers, arrays, booleans and null are skipped whole so the reader stays positioned
        // after the value, and the property reads as null.
        if (reader.TokenType != JsonTokenType.StartObject)
        {
            reader.Skip();
            return null;
        }
        // Parsing the object as a document lets keys arrive in any order and ignores unknown keys.
        using var doc = JsonDocument.ParseValue(ref reader);
        // A key that is missing or not a string becomes null rather than failing the read.
        static string? Get(JsonDocument d, string name) =>
            d.RootElement.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() : null;
        return new Localized { Ar = Get(doc, "ar"), En = Get(doc, "en") };
    }

    public override void Write(Utf8JsonWriter writer, Localized value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // A null language is written as JSON null, so the object form always has both keys.
        writer.WriteString("ar", value.Ar);
        writer.WriteString("en", value.En);
        writer.WriteEndObject();
    }
}

/// <summary>
/// Gym: Id, Uuid, Name, LogoUrl?, Gender?, IsAds, IsActive, CityId.
/// </summary>
public sealed class Gym
{
    public int Id { get; set; }

    public string? Uuid { get; set; }

    public string? Name { get; set; }

    /// <summary>upload url or ''</summary>
    public string? LogoUrl { get; set; }

    public string? Gender { get; set; }

    /// <summary>
    /// Flag for the gym's advertisement setting.
    /// </summary>
    public bool IsAds { get; set; }

    public bool IsActive { get; set; }

    /// <summary>
    /// Null when the gym has no city.
    /// </summary>
    public int? CityId { get; set; }
}
