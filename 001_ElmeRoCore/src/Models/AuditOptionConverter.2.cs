/*
 * Converts audit options between JSON and AuditOption values. Reading accepts a bare string, an
 * object, or any other token, which is skipped and yields an empty value. Writing always emits the
 * object form, so an option read from a plain string comes back out as {"value": ...}.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElmeRo.Core.Models;

/// <summary>
/// Reads an <see cref="AuditOption"/> from either a bare string or an object carrying
/// <c>value</c> (or <c>type</c>), an optional <c>count</c> and an optional <c>label</c>.
/// </summary>
public sealed class AuditOptionConverter : JsonConverter<AuditOption>
{
    public override AuditOption Read(ref Utf8JsonReader reader,
        Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
                return new AuditOption(reader.GetString() ?? "");

            case JsonTokenType.StartObject:
                {
                    // ParseValue consumes the whole object, leaving the reader on its closing
                    // brace as a converter must; the using releases the document's pooled memory.
                    using var doc = JsonDocument.ParseValue(ref reader);
                    JsonElement root = doc.RootElement;

                    // "value" wins over "type"; ToString returns a number's raw text, so {"value":
                    // 3} yields "3", and an object lacking both gives "".
                    string value = root.TryGetProperty("value", out var v) ? v.ToString()
                        : root.TryGetProperty("type", out var t) ? t.ToString()
                        : "";

                    // A fractional count such as 2.5, or one outside the Int32 range, leaves count
                    // null.
                    int? count = root.TryGetProperty("count", out var c) && c.TryGetInt32(out var ci)
                        ? ci : null;

                    // A null or numeric label becomes null rather than text.
                    string? label = root.TryGetProperty("label", out var l) && l.ValueKind == JsonValueKind.String
                        ? l.GetString() : null;

                    return new AuditOption(value, count, label);
                }

            default:
                // Skip moves past an unsupported value, including an entire array, so the reader
                // stays aligned for whatever follows.
                reader.Skip();
                return new AuditOption("");
        }
    }

    public override void Write(Utf8JsonWriter writer, AuditOption value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("value", value.Value);
        // Count and label are omitted when null, so writing an option read from "x" produces just
        // {"value":"x"}.
        if (value.Count is { } count) writer.WriteNumber("count", count);
        if (value.Label is not null)  writer.WriteString("label", value.Label);
        writer.WriteEndObject();
    }
}
