namespace ElmeRo.Core.Overview;

/// <summary>Финансовые показатели периода: Subscription/Sales/Purchase/Course/Debts/Profits
/// как decimal; индексатор по <see cref="FinanceKey"/>, прочие ключи — 0.</summary>
public sealed record FinanceSummary(
   decimal Subscription,
   decimal Sales,
   decimal Purchase,
   decimal Course,
   decimal Debts,
   decimal Profits)
{
   /// <summary>
   /// This is a shared all-zero value for when no data has loaded; records are immutable, so
   /// sharing it is fine.
   /// </summary>
   public static readonly FinanceSummary Empty = new(0m, 0m, 0m, 0m, 0m, 0m);

   /// <summary>
   /// Any key without a case below returns 0 rather than throwing.
   /// </summary>
   public decimal this[FinanceKey key] => key switch
   {
      FinanceKey.Subscription => Subscription,
      FinanceKey.Sales => Sales,
      FinanceKey.Purchase => Purchase,
      FinanceKey.Course => Course,
      FinanceKey.Debts => Debts,
      _ => 0m,
   };
}
