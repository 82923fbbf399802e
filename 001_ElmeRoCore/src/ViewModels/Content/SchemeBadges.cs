using System.Collections.Generic;
using ElmeRo.Core.Content;
using ElmeRo.Core.Localization;

namespace ElmeRo.Core.ViewModels.Content;

/// <summary>One capsule of a scheme: the reps, the screen-reader name, and the overflow
/// flag (the row shows "+N" for schemes longer than the view).</summary>
public sealed record SetBadge(string Text, string AccessibleName, bool IsOverflow = false);

/// <summary>
/// Caps a long scheme's badge list so a long scheme does not fill every row with capsules.
/// </summary>
public static class SchemeBadges
{
    public const int MaxBadges = 8;

    public static IReadOnlyList<SetBadge> For(ParsedScheme p, ILocalizer loc)
    {
        // Only the first eight sets get a capsule; a ten-set scheme shows eight badges plus "+2".
        var list = p.PerSet.Take(MaxBadges)
            .Select((reps, i) => new SetBadge(reps, loc.Format("Sets_SetLabel", i + 1, reps)))
            .ToList();
        if (p.PerSet.Count > MaxBadges)
        {
            var more = $"+{p.PerSet.Count - MaxBadges}";
            // The overflow badge reuses its text as the accessible name.
            list.Add(new SetBadge(more, more, IsOverflow: true));
        }
        return list;
    }
}
