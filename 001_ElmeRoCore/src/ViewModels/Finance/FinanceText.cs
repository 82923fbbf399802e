using ElmeRo.Core.Localization;
using ElmeRo.Core.Overview;

namespace ElmeRo.Core.ViewModels.Finance;

/// Small bits both finance screens show the same way.
public static class FinanceText
{
    /// Picks the "_One" or "_Other" form of the key by count.
    public static string Plural(ILocalizer loc, string key, int count) =>
        loc.Format(count == 1 ? $"{key}_One" : $"{key}_Other", Formatters.Number(count));
}
