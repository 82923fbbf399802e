/*
 * Holds the palette slot names for chart series, plus small immutable records that carry
 * ready-formatted rows for the statistics views. Most displayed values arrive already as text, so
 * these types do no formatting.
 */
using System.Collections.Generic;

namespace ElmeRo.Core.ViewModels.Statistics;

/// <summary>Semantic palette slot names for chart series.</summary>
public static class SeriesColors
{
    public const string New = "Accent.Brand";
    public const string Active = "Accent.Teal";
    public const string Expired = "Accent.Red";
    public const string Renewals = "Accent.Indigo";
    /// <summary>
    /// Subscriptions shares Accent.Brand with New, and Sales shares Accent.Teal with Active, so
    /// such pairs look identical if charted together.
    /// </summary>
    public const string Subscriptions = "Accent.Brand";
    public const string Sales = "Accent.Teal";
    public const string Purchases = "Accent.Grape";
    public const string Courses = "Accent.Yellow";
    public const string Collected = "Accent.Cyan";
    public const string Net = "Accent.Green";

    /// <summary>
    /// Nine slots in fixed order; Pink, Lime and Gray appear only here.
    /// </summary>
    public static readonly IReadOnlyList<string> Donut = new[]
    {
        "Accent.Brand", "Accent.Teal", "Accent.Indigo", "Accent.Grape", "Accent.Yellow", "Accent.Cyan", "Accent.Pink", "Accent.Lime", "Accent.Gray"
    };
}

/// <summary>One card ranking row (count- or revenue-ranked).</summary>
public sealed record CardShareRow(
    int CardId, string Name, int Count, string CountText, string ShareText,
    string RevenueText, string Color, double Value);

/// <summary>One debtor row.</summary>
public sealed record DebtorItem(int Rank, string Name, string Phone, string RemainingText)
{
    /// <summary>
    /// False for null or empty; a whitespace-only phone still counts as present.
    /// </summary>
    public bool HasPhone => !string.IsNullOrEmpty(Phone);
}

/// <summary>One ranked staff member.</summary>
public sealed record StaffItem(string Name, string RoleLabel, string Subscriptions,
    string Players, string Courses, string Payments);

/// <summary>Selectable period option.</summary>
public sealed record Choice<T>(T Value, string Label)
{
    /// <summary>
    /// Replaces the record's generated member dump, so anything rendering the object as text shows
    /// only Label.
    /// </summary>
    public override string ToString() => Label;
}
