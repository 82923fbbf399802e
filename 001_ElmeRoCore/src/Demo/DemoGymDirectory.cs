/*
 * Serves a fixed in-memory list of four active gyms and filters it by name without any network
 * call; SearchAsync trims the query, keeps each gym whose name contains it ignoring case, and
 * returns a new list in an already completed task.
 */
using ElmeRo.Core.Auth;
using ElmeRo.Core.Models;

namespace ElmeRo.Core.Demo;

/// <summary>
/// ‎الأندية المعروضة في شاشة الدخول للنسخة التجريبية، مع بحث بالاسم.
/// </summary>
public sealed class DemoGymDirectory : IGymDirectory
{
    public static readonly IReadOnlyList<Gym> Gyms = new[]
    {
        new Gym { Id = 1, Uuid = "00000000-0000-4000-8000-000000000001", Name = "نادي النخبة", IsActive = true },
        new Gym { Id = 2, Uuid = "00000000-0000-4000-8000-000000000002", Name = "نادي الأبطال الرياضي", IsActive = true },
        new Gym { Id = 3, Uuid = "00000000-0000-4000-8000-000000000003", Name = "Iron House Gym", IsActive = true },
        new Gym { Id = 4, Uuid = "00000000-0000-4000-8000-000000000004",
                  Name = "نادي القمة للياقة البدنية وبناء الأجسام - فرع المنصور", IsActive = true },
    };

    public Task<IReadOnlyList<Gym>> SearchAsync(string? search, CancellationToken ct = default)
    {
        // A null or blank search collapses to an empty term, which matches every gym; a null name
        // is compared as empty. Example: " iron " trims to "iron" and matches Iron House Gym.
        string term = search?.Trim() ?? "";
        IReadOnlyList<Gym> hit = Gyms
            .Where(g => term.Length == 0 ||
                        (g.Name ?? "").Contains(term, StringComparison.OrdinalIgnoreCase))
            .ToList();
        return Task.FromResult(hit);
    }
}
