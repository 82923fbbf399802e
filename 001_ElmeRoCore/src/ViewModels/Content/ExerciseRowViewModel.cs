using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Content;
using ElmeRo.Core.Localization;

namespace ElmeRo.Core.ViewModels.Content;

public sealed partial class ExerciseRowViewModel : ObservableObject
{
    /// <summary>
    /// Length in characters above which details are shortened behind the toggle.
    /// </summary>
    public const int ShortDetails = 70;

    private readonly ILocalizer _loc;

    public ExerciseRowViewModel(LibraryRow row, ILocalizer loc, bool canDelete, bool canEdit, bool v2)
    {
        _loc = loc;
        Model = row;
        Name = string.IsNullOrWhiteSpace(row.Name) ? loc["Dash"] : row.Name;

        // Details are trimmed before measuring, so surrounding whitespace does not count toward
        // the limit; a blank value becomes the dash and is never shortened.
        Details = string.IsNullOrWhiteSpace(row.Details) ? loc["Dash"] : row.Details.Trim();
        HasMore = Details.Length > ShortDetails;

        ImageUrl = string.IsNullOrWhiteSpace(row.ImageUrl) ? null : row.ImageUrl;
        // A video link is kept only on v2 and only when ContentText accepts it as an http URL.
        VideoUrl = v2 && ContentText.IsHttpUrl(row.VideoUrl) ? row.VideoUrl.Trim() : null;

        CreatedText = ContentText.Date(row.CreatedAt);
        CanDelete = canDelete;
        CanEdit = canEdit;
    }

    public LibraryRow Model { get; }

    public string Name { get; }

    /// <summary>
    /// The full instruction text; the toggle applies when the text runs past
    /// <see cref="ShortDetails"/> characters.
    /// </summary>
    public string Details { get; }

    public bool HasMore { get; }

    /// <summary>Null to hide the picture.</summary>
    public string? ImageUrl { get; }

    /// <summary>v2 only; null hides the video button.</summary>
    public string? VideoUrl { get; }

    public bool HasVideo => VideoUrl is not null;

    public string CreatedText { get; }

    public bool CanDelete { get; }

    public bool CanEdit { get; }

    /// <summary>Show the actions block at all.</summary>
    public bool HasActions => CanDelete || CanEdit;

    /// <summary>
    /// Here managing means deleting; edit rights alone do not set it.
    /// </summary>
    public bool CanManage => CanDelete;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShownDetails), nameof(MoreText))]
    private bool _isExpanded;

    /// <summary>
    /// The details as drawn: the full text when expanded or when the row is
    /// short, otherwise the first <see cref="ShortDetails"/> characters,
    /// trimmed, with an ellipsis.
    /// </summary>
    public string ShownDetails =>
        IsExpanded || !HasMore
            ? Details
            : Details[..ShortDetails].TrimEnd() + "…";

    /// <summary>The "more"/"less" label for the toggle.</summary>
    public string MoreText => _loc[IsExpanded ? "Tr_less" : "Tr_more"];

    [RelayCommand]
    private void ToggleDetails() => IsExpanded = !IsExpanded;
}
