/*
 * Turns one GymCard into fixed display text for a list row, formatting name, price, day count and
 * creation date through the localizer once at construction, so later language changes need a new
 * row.
 */
using ElmeRo.Core.Content;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Overview;

namespace ElmeRo.Core.ViewModels.Content;

/// <summary>A row strip for an offering (card).</summary>
public sealed class CardRowViewModel
{
    public CardRowViewModel(GymCard card, ILocalizer loc, bool canManage)
    {
        Model = card;
        // A blank or whitespace-only name shows the localized Dash entry instead.
        Name = string.IsNullOrWhiteSpace(card.Name) ? loc["Dash"] : card.Name;
        PriceText = Formatters.Money(CardRules.Number(card.Price), loc);
        DaysText = loc.Format("Cards_DaysCount",
            Formatters.Number(CardRules.Number(card.Days)));
        CreatedText = ContentText.Date(card.CreatedAt);
        CanManage = canManage;
    }

    public GymCard Model { get; }
    public string Name { get; }
    public string PriceText { get; }
    public string DaysText { get; }
    public string CreatedText { get; }

    public bool CanManage { get; }
}
