using System.Globalization;
using ElmeRo.Core.Content;
using ElmeRo.Core.Localization;

namespace ElmeRo.Core.ViewModels.Content;

/// <summary>One saved scheme prepared for the row: the raw string for the monospace
/// line, the parsed badges for the shape, and the dynamic-colour keys for the theme.</summary>
public sealed class SchemeRowViewModel
{
    public SchemeRowViewModel(PushScheme p, ILocalizer loc, bool canManage, bool showUsage = false)
    {
        ShowUsage = showUsage;
        Model = p;
        Numbers = string.IsNullOrWhiteSpace(p.Numbers) ? loc["Dash"] : p.Numbers;

        // Parsed from the raw value even when it is blank, so an empty scheme yields no badges and
        // is unreadable.
        var parsed = SchemeText.Parse(p.Numbers);
        Badges = SchemeBadges.For(parsed, loc);
        // A scheme with no parsed sets is treated as unreadable, and its sets count shows the
        // dash.
        IsReadable = parsed.PerSet.Count > 0;
        IsPyramid = parsed.Mode == SchemeMode.Pyramid;

        ModeText = loc[IsPyramid ? "Sets_ModeShort_pyramid" : "Sets_ModeShort_fixed"];
        // These are theme resource keys, not colours, so the view resolves them against the
        // current theme.
        ModeAccent = IsPyramid ? "Accent.Brand" : "Accent.Indigo";

        SetsText = IsReadable ? parsed.Sets.ToString(CultureInfo.InvariantCulture) : loc["Dash"];
        // 0 is a real answer (unused) and must not read as an unknown.
        UsageText = p.UsageCount?.ToString(CultureInfo.InvariantCulture) ?? loc["Dash"];
        // Computed even when usage is hidden; the view decides visibility through ShowUsage.
        CreatedText = ContentText.Date(p.CreatedAt);
        CanManage = canManage;
    }

    public PushScheme Model { get; }

    /// <summary>The raw string, shown as-is.</summary>
    public string Numbers { get; }

    public IReadOnlyList<SetBadge> Badges { get; }

    public bool IsReadable { get; }

    public bool IsPyramid { get; }

    public string ModeText { get; }

    /// <summary>Resource key for the mode colour: brand for pyramid, indigo for fixed.</summary>
    public string ModeAccent { get; }

    public string SetsText { get; }

    /// <summary>How many exercises reference the scheme. "0" means unused, which is a
    /// genuine answer and must not be confused with an unknown.</summary>
    public string UsageText { get; }

    public string CreatedText { get; }

    /// <summary>Write actions can be hidden per row on top of the screen-level permission.</summary>
    public bool CanManage { get; }

    /// <summary>Usage and created date are an API 2.0 contract; older servers omit them.</summary>
    public bool ShowUsage { get; }
}
