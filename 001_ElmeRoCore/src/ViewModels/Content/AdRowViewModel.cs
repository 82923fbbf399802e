/*
 * Turns one advertisement into display-ready text and flags for a list row, replacing a blank
 * name, a blank type or an unknown gender with the localized dash. The v2 flag switches on
 * platform detection and the source label, and hides the place line.
 */
using ElmeRo.Core.Content;
using ElmeRo.Core.Localization;

namespace ElmeRo.Core.ViewModels.Content;

public sealed class AdRowViewModel
{
    public AdRowViewModel(Advertisement ad, ILocalizer loc, bool v2, bool canManage)
    {
        Model = ad;
        Title = string.IsNullOrWhiteSpace(ad.Name) ? loc["Dash"] : ad.Name;
        Subtitle = ad.Subtitle;
        ImageUrl = string.IsNullOrWhiteSpace(ad.ImageUrl) ? null : ad.ImageUrl;
        TypeText = string.IsNullOrWhiteSpace(ad.Type) ? loc["Dash"] : ad.Type;

        // A gender outside the known three reads as a dash
        AudienceText = ad.Gender is "male" or "female" or "both" ? loc["Ads_Gender_" + ad.Gender] : loc["Dash"];
        // When AdRules.Place returns null, the row reads as shown everywhere.
        PlaceText = AdRules.Place(ad) ?? loc["Ads_Everywhere"];
        Url = ad.Url;
        Phone = ad.Phone;
        IsActive = ad.IsActive;
        StatusText = loc[ad.IsActive ? "Ads_StatusActive" : "Ads_StatusInactive"];

        // Outside v2 no ad is platform, so SourceText stays null and CanManage follows canManage
        // alone.
        IsPlatform = v2 && AdRules.IsPlatform(ad);
        SourceText = v2 ? loc[IsPlatform ? "Content_SourcePlatform" : "Content_SourceGym"] : null;
        CanManage = canManage && !IsPlatform;

        ToggleText = loc[ad.IsActive ? "Ads_Hide" : "Ads_Show"];
        CreatedText = ContentText.Date(ad.CreatedAt);

        // The place shows outside v2 only; the actions follow the page's permission
        ShowPlace = !v2;
        // Uses the raw permission, so a platform ad on a managing page still shows actions while
        // CanManage is false.
        ShowActions = canManage;
    }

    public bool ShowPlace { get; }
    public bool ShowActions { get; }

    public Advertisement Model { get; }
    public string Title { get; }
    public string? Subtitle { get; }
    public string? ImageUrl { get; }
    public string TypeText { get; }
    public string AudienceText { get; }
    public string PlaceText { get; }
    public string? Url { get; }
    public string? Phone { get; }
    /// <summary>
    /// Whitespace counts as empty: a Url of " " with Phone null gives false.
    /// </summary>
    public bool HasContact => !string.IsNullOrWhiteSpace(Url) || !string.IsNullOrWhiteSpace(Phone);
    public bool IsActive { get; }
    public string StatusText { get; }
    public bool IsPlatform { get; }
    public string? SourceText { get; }
    public bool CanManage { get; }
    public string ToggleText { get; }
    public string CreatedText { get; }
}
