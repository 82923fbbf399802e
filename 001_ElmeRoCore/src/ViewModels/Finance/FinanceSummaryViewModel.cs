using ElmeRo.Core.Finance;

namespace ElmeRo.Core.ViewModels.Finance;

/// <summary>
/// Label is display text paired with its preset for picker binding.
/// </summary>
public sealed record PresetOption(PeriodPreset Preset, string Label);

/// <summary>One bar row with its precomputed width/share so the view has no math.</summary>
public sealed record BreakdownRow(
    string Key, string Label, string Amount, double Bar, string Share, string? Count, bool IsExpense)
{
    /// <summary>
    /// A null count hides the count, while an empty string still counts as present.
    /// </summary>
    public bool HasCount => Count is not null;
}

/// <summary>One top-debtor row: name, phone and formatted totals.</summary>
public sealed record TopDebtorRow(string Name, string Phone, string Remaining, string Debts);
