/*
 * Reads an audit filter option from JSON in one of two shapes: a bare string, or an object whose
 * value, count and label are taken only when the JSON kind matches. Write always emits the object
 * shape, so a bare string read in is written back as an object.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElmeRo.Core.Models;

/// <summary>Accepts a JSON string or `{"value","count","label"}`.</summary>
public sealed class AuditOptionConverter : JsonConverter<AuditOption>
{
    public override AuditOption? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            // A JSON string becomes an option with just a value; a null string value becomes "".
            case JsonTokenType.String: return new AuditOption(reader.GetString() ?? "");
            case JsonTokenType.StartObject:
            {
                var value = ""; int? count = null; string? label = null;
                // ParseValue consumes the whole object, leaving the reader on its closing token as
                // the converter contract expects.
                using var doc = JsonDocument.ParseValue(ref reader);
                foreach (var p in doc.RootElement.EnumerateObject())
                {
                    // A key of the wrong kind is ignored, so {"count":"3"} leaves count null.
                    if (p.NameEquals("value") && p.Value.ValueKind == JsonValueKind.String) value = p.Value.GetString() ?? "";
                    else if (p.NameEquals("count") && p.Value.ValueKind == JsonValueKind.Number) count = p.Value.GetInt32();
                    else if (p.NameEquals("label") && p.Value.ValueKind == JsonValueKind.String) label = p.Value.GetString();
                }
                return new AuditOption(value, count, label);
            }
            // Any other token is skipped whole and yields no option.
            default: reader.Skip(); return null;
        }
    }
    public override void Write(Utf8JsonWriter writer, AuditOption value, JsonSerializerOptions options)
        => JsonSerializer.Serialize(writer, new { value = value.Value, count = value.Count, label = value.Label }, options);
}
