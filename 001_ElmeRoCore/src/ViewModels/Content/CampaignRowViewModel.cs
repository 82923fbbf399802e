/*
 * Turns one campaign into fixed display strings when the row is built, falling back to the
 * localised dash for a blank title, sender or missing recipient count, and taking audience,
 * status, colour key, timing and cancel eligibility from CampaignText and NotificationRules.
 */
using ElmeRo.Core.Content;
using ElmeRo.Core.Localization;

namespace ElmeRo.Core.ViewModels.Content;

/// <summary>One Dashboard campaign prepared for display.</summary>
public sealed class CampaignRowViewModel
{
    public CampaignRowViewModel(Campaign c, ILocalizer loc)
    {
        Model = c;
        Title = string.IsNullOrWhiteSpace(c.Title) ? loc["Dash"] : c.Title;
        Body = c.Body;
        AudienceText = CampaignText.Summary(loc, c.Audience);
        // The recipient count uses invariant thousands grouping, so 12345 shows as "12,345" in
        // every language, while null shows the dash.
        RecipientsText = c.RecipientsCount?.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture) ?? loc["Dash"];
        StatusText = CampaignText.Status(loc, c.Status);
        StatusAccent = NotificationRules.StatusAccent(c.Status);
        WhenText = NotificationRules.When(c);
        // The null-forgiving operator holds because a non-blank name implies CreatedBy is
        // non-null.
        SenderText = string.IsNullOrWhiteSpace(c.CreatedBy?.Name) ? loc["Dash"] : c.CreatedBy!.Name;
        // Captured once, so cancel eligibility reflects the campaign as fetched.
        CanCancel = NotificationRules.CanCancel(c);
    }

    public Campaign Model { get; }

    public string Title { get; }

    public string Body { get; }

    public string AudienceText { get; }

    public string RecipientsText { get; }

    public string StatusText { get; }

    /// <summary>Resource key for the status colour.</summary>
    public string StatusAccent { get; }

    public string WhenText { get; }

    public string SenderText { get; }

    public bool CanCancel { get; }
}
