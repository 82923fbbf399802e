/*
 * Flattens a library row into display text: the id in invariant digits, a dash resource in place
 * of a blank name, the formatted creation date, and the manage flag passed in by the list.
 */
using System.Globalization;
using ElmeRo.Core.Content;
using ElmeRo.Core.Localization;

namespace ElmeRo.Core.ViewModels.Content;

public sealed class NameRowViewModel
{
    public NameRowViewModel(LibraryRow row, ILocalizer loc, bool canManage)
    {
        Model = row;
        IdText = row.Id.ToString(CultureInfo.InvariantCulture);
        Name = string.IsNullOrWhiteSpace(row.Name) ? loc["Dash"] : row.Name;
        CreatedText = ContentText.Date(row.CreatedAt);
        CanManage = canManage;
    }

    public LibraryRow Model { get; }

    public string IdText { get; }

    public string Name { get; }

    public string CreatedText { get; }

    public bool CanManage { get; }
}
