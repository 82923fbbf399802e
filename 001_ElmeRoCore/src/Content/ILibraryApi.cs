using ElmeRo.Core.Models;

namespace ElmeRo.Core.Content;

/// <summary>Which name library a name-matrix call targets.</summary>
public enum NameLibrary
{
    /// <summary>Training days (الأيام).</summary>
    Days,
    /// <summary>Muscles (العضلات).</summary>
    Muscles,
}

/// <summary>
/// Library — two generations of the API with DIFFERENT shapes for the same screens.
/// The methods below flatten both into one screen contract per widget.
/// </summary>
public interface ILibraryApi
{
    /// <summary>True when the <c>api/v2/ui</c> endpoints are live and must be used.</summary>
    bool IsV2 { get; }

    // ----- Gym cards -----

    /// <summary>Page of the caller's gym's cards, newest first.</summary>
    Task<ContentPage<GymCard>> GetCardsAsync(ContentQuery query, CancellationToken ct = default);

    /// <summary>Create a card; <paramref name="price"/> carries the exact two decimals.</summary>
    Task CreateCardAsync(string name, string price, string days, CancellationToken ct = default);

    /// <summary>Update a card.</summary>
    Task UpdateCardAsync(int id, string name, string price, string days, CancellationToken ct = default);

    /// <summary>Soft-delete a card (trash-restorable).</summary>
    Task DeleteCardAsync(int id, CancellationToken ct = default);

    // ----- Days and muscles -----

    /// <summary>Page of one name library, newest first.</summary>
    Task<ContentPage<LibraryRow>> GetNamesAsync(NameLibrary kind, ContentQuery query, CancellationToken ct = default);

    /// <summary>Create a day or muscle.</summary>
    Task CreateNameAsync(NameLibrary kind, string name, CancellationToken ct = default);

    /// <summary>Update a day or muscle in place.</summary>
    Task UpdateNameAsync(NameLibrary kind, int id, string name, CancellationToken ct = default);

    /// <summary>Delete a day or muscle; <paramref name="force"/> sends the mode-1 token.</summary>
    Task DeleteNameAsync(NameLibrary kind, int id, bool force = false, CancellationToken ct = default);

    /// <summary>v2 only — backfill the default week and muscles into older gyms. v1 has no
    /// equivalent, so v1 callers must guard on <see cref="IsV2"/>.</summary>
    Task ImportDefaultsAsync(CancellationToken ct = default);

    // ----- Exercises -----

    /// <summary>Page of the caller's gym's exercises, joined with day and muscle.</summary>
    Task<ContentPage<LibraryRow>> GetExercisesAsync(ContentQuery query, CancellationToken ct = default);

    /// <summary>Create an exercise from one FormData body (file under <c>image</c>, optional).</summary>
    Task CreateExerciseAsync(FormBody body, CancellationToken ct = default);

    /// <summary>Update an exercise; a new file replaces the old one.</summary>
    Task UpdateExerciseAsync(int id, FormBody body, CancellationToken ct = default);

    /// <summary>Soft-delete an exercise (<paramref name="force"/> for the mode-1 target).</summary>
    Task DeleteExerciseAsync(int id, bool force = false, CancellationToken ct = default);

    /// <summary>The platform's library, optionally narrowed by a name query.</summary>
    Task<IReadOnlyList<LibraryRow>> GetPlatformExercisesAsync(string? search, CancellationToken ct = default);

    /// <summary>
    /// Import platform exercises into the caller's gym.
    /// </summary>
    Task ImportExercisesAsync(IReadOnlyList<int> ids, CancellationToken ct = default);

    // ----- Shared -----

    /// <summary>All muscles of the caller's gym, name-ordered — exercise-form options.</summary>
    Task<IReadOnlyList<LibraryRow>> GetMuscleOptionsAsync(CancellationToken ct = default);
}
