/*
 * Maps audience and status values to localised labels, building a resource key from the raw value
 * only for recognised values.
 */
using System;
using ElmeRo.Core.Content;
using ElmeRo.Core.Localization;

namespace ElmeRo.Core.ViewModels.Content;

/// <summary>Converts audience and status values into localised labels.</summary>
public static class CampaignText
{
    /// <summary>
    /// A null audience or an unrecognised type falls to the "all" summary, and "expiring" without
    /// Days uses the rules' default.
    /// </summary>
    public static string Summary(ILocalizer loc, ElmeRo.Core.Content.Audience? a) =>
        a?.Type switch
        {
            "players" => loc.Format("Notify_Summary_players", a.PlayerIds?.Count ?? 0),
            "expiring" => loc.Format("Notify_Summary_expiring", a.Days ?? NotificationRules.ExpiringDaysDefault),
            "active" or "expired" or "staff" => loc["Notify_Summary_" + a.Type],
            _ => loc["Notify_Summary_all"]
        };

    /// <summary>
    /// An unrecognised status is shown raw, and only a null status shows the dash.
    /// </summary>
    public static string Status(ILocalizer loc, string status) =>
        status is "scheduled" or "sending" or "sent" or "failed" or "cancelled"
            ? loc["Notify_Status_" + status]
            : status ?? loc["Dash"];
}
