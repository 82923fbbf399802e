/*
 * Holds the string keys of the navigation rail's nineteen pages as constants, so code that picks
 * or matches a page uses one shared spelling instead of repeating literals.
 */
namespace ElmeRo.Core.Navigation;

/// <summary>The rail's page keys, as <see cref="NavCatalog"/> names them.</summary>
public static class NavKeys
{
    /// <summary>
    /// Changing a value here changes the key for every user of the constant at once.
    /// </summary>
    public const string Overview = "overview";
    public const string Players = "players";
    public const string Staff = "staff";
    public const string TrashedUsers = "trashedUsers";
    public const string Subscriptions = "subscriptions";
    public const string Cards = "cards";
    public const string Invoices = "invoices";
    public const string Debts = "debts";
    public const string HandPays = "handPays";
    public const string Sales = "sales";
    public const string Purchases = "purchases";
    public const string CashSummary = "cashSummary";
    public const string Courses = "courses";
    public const string Days = "days";
    public const string Muscles = "muscles";
    public const string Trainings = "trainings";
    public const string GymProfile = "gymProfile";
    public const string MySubscription = "mySubscription";
    public const string Profile = "profile";
}
