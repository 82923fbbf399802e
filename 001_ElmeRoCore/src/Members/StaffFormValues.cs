using ElmeRo.Core.Api;

namespace ElmeRo.Core.Members;

/// <summary>The editable inputs of the staff form — captains and coaches share it.
/// Text starts empty, the gender unset; the ids/city/dates are null when not given.</summary>
public sealed record StaffFormValues
{
    /// <summary>The kind of member being added (the popup's add button decides);
    /// irrelevant when editing, where the list's kind is the member's own.</summary>
    public StaffKind Kind { get; init; } = StaffKind.Captain;
    /// <summary>The chosen role's API id, or null.</summary>
    public int? RoleId { get; init; }
    /// <summary>
    /// The staff name; starts empty.
    /// </summary>
    public string Name { get; init; } = "";
    /// <summary>Typed as-is — the write normalises it.</summary>
    public string Phone { get; init; } = "";
    /// <summary>Add: the account's password (required); Edit: the new password, "" leaves it alone.</summary>
    public string Password { get; init; } = "";
    /// <summary>The city, or null.</summary>
    public int? CityId { get; init; }
    /// <summary>"Male"/"Female", or null when not picked.</summary>
    public string? Gender { get; init; }
    /// <summary>The birthday, or null (optional).</summary>
    public DateTime? Birthday { get; init; }
    /// <summary>The membership card's number, or "".</summary>
    public string CardNumber { get; init; } = "";
    /// <summary>Free notes, or "".</summary>
    public string Notes { get; init; } = "";
}
