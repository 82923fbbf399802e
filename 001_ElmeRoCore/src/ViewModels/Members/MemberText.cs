using ElmeRo.Core.Localization;
using ElmeRo.Core.Members;
using ElmeRo.Core.Models;

namespace ElmeRo.Core.ViewModels.Members;

/// <summary>Shared rendering helpers for the player/staff list rows.</summary>
public static class MemberText
{
    /// <summary>First letter of each of up to the first two name parts.</summary>
    public static string Initials(string name)
    {
        // Splitting on single spaces with empty entries removed means "  ann  lee " gives "AL",
        // and null or blank names give "?".
        var parts = (name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length switch
        {
            0 => "?",
            1 => parts[0][..1].ToUpperInvariant(),
            _ => (parts[0][..1] + parts[1][..1]).ToUpperInvariant(),
        };
    }

    /// <summary>The value, or the dash when it is missing.</summary>
    public static string OrDash(string? value, ILocalizer loc) =>
        string.IsNullOrWhiteSpace(value) ? loc["Dash"] : value.Trim();

    /// <summary>
    /// Whatever PlayerMath.DateOnly returns is shown as is; only a null result becomes the dash.
    /// </summary>
    public static string Day(string? value, ILocalizer loc) => PlayerMath.DateOnly(value) ?? loc["Dash"];

    /// <summary>A gender the catalog knows reads as its label; anything else shows as stored.</summary>
    public static string Gender(string? value, ILocalizer loc) =>
        PlayerMath.NormalizeGender(value) is { } g ? loc[$"Gender_{g}"] : OrDash(value, loc);

    /// <summary>The localization key suffix for each status.</summary>
    public static string StatusKey(SubscriptionStatus s) => s switch
    {
        SubscriptionStatus.Active => "active",
        SubscriptionStatus.EndsToday => "endsToday",
        SubscriptionStatus.Expired => "expired",
        _ => "none",
    };

    /// <summary>
    /// Any status outside the three named ones falls to gray, in step with the "none" key from
    /// StatusKey.
    /// </summary>
    public static string StatusAccent(SubscriptionStatus s) => s switch
    {
        SubscriptionStatus.Active => "Accent.Green",
        SubscriptionStatus.EndsToday => "Accent.Orange",
        SubscriptionStatus.Expired => "Accent.Red",
        _ => "Accent.Gray",
    };

    /// <summary>
    /// Matching is case-insensitive, so "PAID" and "paid" both map to green; null or any other
    /// status is gray.
    /// </summary>
    public static string InvoiceAccent(string? status) => status?.ToLowerInvariant() switch
    {
        "paid" => "Accent.Green",
        "partial" => "Accent.Orange",
        "unpaid" => "Accent.Red",
        _ => "Accent.Gray",
    };
}

/// <summary>A label and the palette key that colours it, for a chip or a badge.</summary>
public sealed record Badge(string Text, string Color);

/// <summary>One row of the players list, already resolved into display values — so the screen
/// only has to lay them out.</summary>
public sealed class PlayerRowViewModel
{
    public PlayerRowViewModel(Member m, ILocalizer loc, string today)
    {
        Member = m;

        Name = MemberText.OrDash(m.Name, loc);
        // Initials come from the raw name, so a missing name shows "?" while Name shows the dash.
        Initials = MemberText.Initials(m.Name);
        Phone = MemberText.OrDash(m.Phone, loc);
        CardNumber = MemberText.OrDash(m.CardNumber, loc);
        City = MemberText.OrDash(m.City?.Name, loc);
        Registered = MemberText.Day(m.CreatedAt, loc);

        var sub = PlayerMath.Latest(m.Subscriptions);
        var status = PlayerMath.Status(sub, today);
        // The text key is built from StatusKey, so each suffix there needs a matching
        // Players_Status_ entry in the catalog.
        Status = new Badge(loc[$"Players_Status_{MemberText.StatusKey(status)}"], MemberText.StatusAccent(status));

        // Only an active plan has days to count — an expired one shows its end date instead
        var left = PlayerMath.DaysLeft(sub, today);
        // A plan that ends today or has expired gets null here, so HasDaysLeft is false even if
        // DaysLeft returned a number.
        DaysLeft = status == SubscriptionStatus.Active && left is { } days
            ? loc.Format("Players_DaysLeft", days)
            : null;
        // The end date shows for every status; with no subscription sub is null and the dash is
        // shown.
        EndsOn = MemberText.Day(sub?.ExpairDate, loc);

        var debt = PlayerMath.DebtOf(m);
        // Zero or negative debt counts as no debt and shows the dash instead of an amount.
        HasDebt = debt > 0;
        Debt = HasDebt ? Overview.Formatters.Money(debt, loc) : loc["Dash"];
    }

    public Member Member { get; }
    public int Id => Member.Id;

    public string Name { get; }
    public string Initials { get; }
    public string Phone { get; }
    public string CardNumber { get; }
    public string City { get; }
    public string Registered { get; }

    public Badge Status { get; }
    public string? DaysLeft { get; }
    public bool HasDaysLeft => DaysLeft is not null;
    public string EndsOn { get; }

    public string Debt { get; }
    public bool HasDebt { get; }
}

/// <summary>One row of the deleted-players list.</summary>
public sealed class DeletedRowViewModel
{
    public DeletedRowViewModel(Member m, ILocalizer loc)
    {
        Member = m;

        Name = MemberText.OrDash(m.Name, loc);
        Initials = MemberText.Initials(m.Name);
        Phone = MemberText.OrDash(m.Phone, loc);
        CardNumber = MemberText.OrDash(m.CardNumber, loc);
        // Falls back to UpdatedAt when DeletedAt is missing; with both missing the dash is shown.
        DeletedOn = MemberText.Day(m.DeletedAt ?? m.UpdatedAt, loc);

        var role = Auth.RoleResolver.Resolve(new User { RuleId = m.RuleId, Rule = m.Rule });
        if (m.Role is not null)
        {
            // An explicit role on the member takes precedence: the chip comes from RoleRules and
            // the resolved role and fixed colours below are not used.
            var c = RoleRules.Chip(m, loc.Language, k => loc[k]);
            Role = new Badge(c.Label, c.Color);
            return;
        }

        // Unlike the other palette keys in this file these are literal hex colours; a role outside
        // the four cases gets no badge, so HasRole is false.
        Role = role switch
        {
            Auth.Role.Admin => new Badge(loc["Role_admin"], "#FF7500"),
            Auth.Role.Captain => new Badge(loc["Role_captain"], "#228BE6"),
            Auth.Role.Player => new Badge(loc["Role_player"], "#12B886"),
            Auth.Role.Owner => new Badge(loc["Role_owner"], "#BE4BDB"),
            _ => null,
        };
    }

    public Member Member { get; }
    public int Id => Member.Id;

    public string Name { get; }
    public string Initials { get; }
    public string Phone { get; }
    public string CardNumber { get; }
    public string DeletedOn { get; }

    public Badge? Role { get; }
    public bool HasRole => Role is not null;

    /// <summary>Whether the caller may undo this deletion.</summary>
    public bool CanRestore { get; init; } = true;
}

/// <summary>One row of the staff list.</summary>
public sealed class StaffRowViewModel
{
    /// <param name="canUpdate">Whether the caller may edit this member.</param>
    public StaffRowViewModel(Member m, int index, ILocalizer loc, bool isSelf, bool canUpdate, bool canDelete)
    {
        Member = m;
        Index = index;

        Name = MemberText.OrDash(m.Name, loc);
        Initials = MemberText.Initials(m.Name);
        Phone = MemberText.OrDash(m.Phone, loc);
        var c = RoleRules.Chip(m, loc.Language, k => loc[k]);
        Role = new Badge(c.Label, c.Color);
        Gender = MemberText.Gender(m.Gender, loc);
        City = MemberText.OrDash(m.City?.Name, loc);
        AddedOn = MemberText.Day(m.CreatedAt, loc);

        // The caller cannot delete themself
        IsSelf = isSelf;
        CanEdit = canUpdate;
        // A delete right passed in is dropped for the caller's own row, while CanEdit keeps
        // canUpdate as given.
        CanDelete = canDelete && !isSelf;
    }

    public Member Member { get; }
    public int Id => Member.Id;

    public int Index { get; }
    public string Name { get; }
    public string Initials { get; }
    public string Phone { get; }
    public Badge Role { get; }
    public string Gender { get; }
    public string City { get; }
    public string AddedOn { get; }

    public bool IsSelf { get; }
    public bool CanEdit { get; }
    public bool CanDelete { get; }
}
