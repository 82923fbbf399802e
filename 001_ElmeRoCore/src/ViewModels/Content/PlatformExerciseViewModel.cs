using CommunityToolkit.Mvvm.ComponentModel;
using ElmeRo.Core.Content;

namespace ElmeRo.Core.ViewModels.Content;

/// <summary>One platform-catalogue exercise row in the import form. Falls
/// back to "#id" for an unnamed row; a missing image leaves the view to show
/// its generic photo.</summary>
public sealed partial class PlatformExerciseViewModel : ObservableObject
{
    public PlatformExerciseViewModel(LibraryRow row)
    {
        Model = row;
        // An unnamed row still needs visible text, so it is labelled by id, for example "#42".
        Name = string.IsNullOrWhiteSpace(row.Name) ? $"#{row.Id}" : row.Name;
        // Empty &rarr; null, so the generic photo is shown instead.
        ImageUrl = string.IsNullOrWhiteSpace(row.ImageUrl) ? null : row.ImageUrl;
    }

    public LibraryRow Model { get; }

    public string Name { get; }

    /// <summary>The row's image; null &rarr; generic photo.</summary>
    public string? ImageUrl { get; }

    /// <summary>
    /// This is the only mutable state on the row; the import form reads it to find which rows are
    /// selected.
    /// </summary>
    [ObservableProperty] private bool _isPicked;
}
