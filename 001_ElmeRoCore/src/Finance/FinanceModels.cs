using ElmeRo.Core.Models;

namespace ElmeRo.Core.Finance;

/// <summary>A ranked debtor — the player, what they still owe, and across how many debts.</summary>
public sealed record TopDebtor(PlayerRef Player, decimal Remaining, int Debts);

/// <summary>What is owed, by how many debtors, and the debts opened in the period.</summary>
public sealed record DebtsBlock(decimal Outstanding, int Debtors, SumCount Opened);

/// <summary>A money total and how many items made it up.</summary>
public sealed record SumCount(decimal Total, int Count);
