namespace ElmeRo.Core.Overview;

using System.Globalization;

/// <summary>Период сводных показателей (формат "yyyy-MM-dd" для fromDate/toDate):
/// <see cref="MonthOf"/> — месяц, содержащий день; <see cref="Normalized"/>
/// меняет границы местами при from > to.</summary>
public readonly record struct DateRange(DateOnly From, DateOnly To)
{
   /// <summary>Месяц, содержащий <paramref name="day"/>: с 1-го по последнее число.</summary>
   public static DateRange MonthOf(DateOnly day)
   {
      var from = new DateOnly(day.Year, day.Month, 1);
      // Going to the first day of the next month and stepping back one day handles the differing
      // month lengths, including the 29th of February in a leap year.
      return new DateRange(from, from.AddMonths(1).AddDays(-1));
   }

   /// <summary>
   /// FinanceQuery does not call this itself; callers must normalize first if From may be after To.
   /// </summary>
   public DateRange Normalized() => From <= To ? this : new DateRange(To, From);

   /// <summary>
   /// The invariant culture keeps the digits and separators fixed whatever the UI culture is.
   /// </summary>
   public string FromText => From.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
   public string ToText => To.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

   /// <summary>
   /// Both ends are whole days: from midnight on From through the last second of To.
   /// </summary>
   public IReadOnlyDictionary<string, string> FinanceQuery() => new Dictionary<string, string>
   {
      ["fromDate"] = FromText + " 00:00:00",
      ["toDate"] = ToText + " 23:59:59",
   };
}
