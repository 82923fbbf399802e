/*
 * Configures System.Text.Json for a server whose JSON field types vary: snake_case property names,
 * numbers accepted when quoted, and nulls omitted when writing. The converters map loose tokens
 * onto bool, bool?, string and decimal? so that decoding does not stop on a mistyped field. The
 * bool reader is shared by both bool converters. Every converter skips object and array tokens it
 * cannot map and yields null, or false for plain bool.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ElmeRo.Core.Api;

/// <summary>
/// The one serializer configuration for the whole client. snake_case on the
/// wire, numbers tolerated as strings, and booleans tolerated as any of the
/// forms the server sends (`true`/`false`/1/0/"true"/"1" interchangeably).
/// </summary>
public static class ApiJson
{
    /// <summary>
    /// Built once and reused, because JsonSerializerOptions caches type metadata per instance and
    /// becomes read-only after its first use.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = Create();

    private static JsonSerializerOptions Create() => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters =
        {
            new FlexibleBoolConverter(),
            new FlexibleNullableBoolConverter(),
            new FlexibleStringConverter(),
            new FlexibleNullableDecimalConverter(),
        },
    };
}

/// <summary><c>bool</c> that treats a null or unrecognised value as false.</summary>
public sealed class FlexibleBoolConverter : JsonConverter<bool>
{
    /// <summary>
    /// Null and unrecognised values collapse to false here, so a non-nullable bool loses the
    /// unknown-versus-false distinction that the nullable reader keeps.
    /// </summary>
    public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => FlexibleNullableBoolConverter.ReadValue(ref reader) ?? false;

    public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options)
        => writer.WriteBooleanValue(value);
}

/// <summary>
/// Reads `true`, `false`, numbers (non-zero is true), `"true"`, `"false"`,
/// `"yes"`, `"no"`, `"1"`, `"0"`, `""` (false) and `null`. Other strings are
/// null, so an unrecognised flag cannot masquerade as an explicit false.
/// </summary>
public sealed class FlexibleNullableBoolConverter : JsonConverter<bool?>
{
    /// <summary>
    /// With HandleNull true, null tokens reach Read and null values reach Write, which is why Write
    /// emits the null itself.
    /// </summary>
    public override bool HandleNull => true;

    public override bool? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => ReadValue(ref reader);

    public override void Write(Utf8JsonWriter writer, bool? value, JsonSerializerOptions options)
    {
        if (value is null)
        {
            writer.WriteNullValue();
        }
        else
        {
            writer.WriteBooleanValue(value.Value);
        }
    }

    /// <summary>
    /// Shared by both bool converters and returns null for anything it cannot classify.
    /// </summary>
    internal static bool? ReadValue(ref Utf8JsonReader reader) => reader.TokenType switch
    {
        JsonTokenType.True => true,
        JsonTokenType.False => false,
        JsonTokenType.Null => null,
        JsonTokenType.Number => reader.TryGetDecimal(out var n) ? n != 0m : null,
        JsonTokenType.String => reader.GetString()?.Trim().ToLowerInvariant() switch
        {
            "true" or "yes" or "1" => true,
            "false" or "no" or "0" or "" => false,
            _ => null,
        },
        _ => SkipAndNull(ref reader),
    };

    /// <summary>
    /// A converter must leave the reader on the last token of its value. Skip moves past a whole
    /// nested object or array so the serializer resumes at the next property.
    /// </summary>
    private static bool? SkipAndNull(ref Utf8JsonReader reader)
    {
        reader.Skip();
        return null;
    }
}

/// <summary>
/// A string field that may arrive as a JSON number or boolean. Null stays null.
/// </summary>
public sealed class FlexibleStringConverter : JsonConverter<string?>
{
    public override bool HandleNull => false;

    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.TokenType switch
        {
            JsonTokenType.String => reader.GetString(),
            JsonTokenType.Number => reader.TryGetDecimal(out var n)
                ? n.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : reader.GetDouble().ToString(System.Globalization.CultureInfo.InvariantCulture),
            JsonTokenType.True => "true",
            JsonTokenType.False => "false",
            JsonTokenType.Null => null,
            _ => SkipAndNull(ref reader),
        };

    public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options)
        => writer.WriteStringValue(value);

    private static string? SkipAndNull(ref Utf8JsonReader reader)
    {
        reader.Skip();
        return null;
    }
}

public sealed class FlexibleNullableDecimalConverter : JsonConverter<decimal?>
{
    public override bool HandleNull => true;

    public override decimal? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.TokenType switch
        {
            JsonTokenType.Number => reader.TryGetDecimal(out var n) ? n : (decimal?)reader.GetDouble(),
            JsonTokenType.String => decimal.TryParse(reader.GetString(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : null,
            JsonTokenType.Null => null,
            _ => SkipAndNull(ref reader),
        };

    public override void Write(Utf8JsonWriter writer, decimal? value, JsonSerializerOptions options)
    {
        if (value is null)
        {
            writer.WriteNullValue();
        }
        else
        {
            writer.WriteNumberValue(value.Value);
        }
    }

    private static decimal? SkipAndNull(ref Utf8JsonReader reader)
    {
        reader.Skip();
        return null;
    }
}
