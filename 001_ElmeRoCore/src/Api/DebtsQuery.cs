using ElmeRo.Core.Finance;

namespace ElmeRo.Core.Api;

/// <summary>The debts listing's query.</summary>
public sealed record DebtsQuery(int Page = 1, int Take = 25, SortSpec? Sort = null, string? Details = null, int? PlayerId = null, bool OnlyOpen = false);

/// <summary>The hand-pays listing's query.</summary>
public sealed record HandPaysQuery(int Page = 1, int Take = 25, SortSpec? Sort = null, int? PlayerId = null);
