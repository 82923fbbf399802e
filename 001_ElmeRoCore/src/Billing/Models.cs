/*
 * Immutable records describing printable content (headings, label/value rows, tables, paragraphs)
 * as PrintBlock subtypes, plus one record grouping subscription settings.
 */
using System.Text.Json;
using ElmeRo.Core.Models;

namespace ElmeRo.Core.Billing;

public sealed record PrintHeading(string Text, double Size = 16) : PrintBlock;
public sealed record PrintRows(IReadOnlyList<PrintRow> Rows) : PrintBlock;
public sealed record PrintRow(string Label, string Value, bool LeftToRight = false, bool Strong = false);
/// <summary>
/// Row lengths are not checked against the header count.
/// </summary>
public sealed record PrintTable(IReadOnlyList<string> Headers, IReadOnlyList<IReadOnlyList<string>> Rows) : PrintBlock;
public sealed record PrintParagraph(string Text, bool Centered = true, bool Bold = false) : PrintBlock;

/// <summary>
/// Price and Discount are kept as strings, not numbers.
/// </summary>
public sealed record SubscriptionValues(
    int? PlayerId, int? CardId, bool IsActive, bool IsSms, bool IsWhatsapp,
    StartMode StartMode, DateOnly? FromDate, string Price, string Discount, PayNow PayNow);
