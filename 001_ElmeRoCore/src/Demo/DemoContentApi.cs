/*
 * Answers every content and library call from fixed in-memory rows instead of a server, for both
 * IContentApi and ILibraryApi. Each list method ignores its query and wraps its rows in one
 * ContentPage through Page, which passes the rows, their count and fixed constants. Ads and
 * exercises change shape through IsV2, and push scheme usage counts depend on it too. IsV2 reads
 * the injected FeatureFlags on each call. Every write returns a completed task without touching
 * the rows, so a list fetched after a create, update, delete or import is unchanged. Day and
 * muscle names come from two static arrays shared by the names list and the muscle options.
 */
using ElmeRo.Core.Api;
using ElmeRo.Core.Content;

namespace ElmeRo.Core.Demo;

/// <summary>
/// Fixture-backed stand-in for every content endpoint, shaped like the real V1/V2 responses.
/// </summary>
public sealed class DemoContentApi(FeatureFlags flags) : IContentApi, ILibraryApi
{
    /// <summary>
    /// The flag is read on each access rather than copied at construction, so the shape of every
    /// later response follows the current value of flags.IsV2.
    /// </summary>
    public bool IsV2 => flags.IsV2;

    // ----------------------------------------------------------------------- ads

    public Task<ContentPage<Advertisement>> GetAdvertisementsAsync(ContentQuery query, CancellationToken ct = default) =>
        Task.FromResult(Page(Ads(IsV2)));

    /// <summary>
    /// Ad writes ignore their form body and id and return an already completed task. Because Ads
    /// builds a new list from literals on each call, a later GetAdvertisementsAsync shows no
    /// effect.
    /// </summary>
    public Task CreateAdvertisementAsync(FormBody body, CancellationToken ct = default) => Task.CompletedTask;

    public Task UpdateAdvertisementAsync(int id, FormBody body, CancellationToken ct = default) => Task.CompletedTask;

    public Task DeleteAdvertisementAsync(int id, CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>
    /// Being public and static, Ads can build either shape without an instance. With v2 true, the
    /// first two ads get GymId "g-1" and the second is inactive. With v2 false, GymId stays null
    /// and all three are active. The third ad has a null GymId in both shapes.
    /// </summary>
    public static IReadOnlyList<Advertisement> Ads(bool v2) =>
    [
        new()
        {
            // Rows are listed by descending Id and CreatedAt, newest first. Only this first ad
            // carries a Phone and a City, the second has only a Country, and the third has
            // neither, so optional place fields appear filled, partly filled and empty.
            Id = 3,
            Name = "خصم 20% على اشتراك 3 أشهر",
            Subtitle = "العرض لغاية نهاية الشهر لكل الأعضاء الجدد",
            Type = "عرض",
            Gender = "both",
            IsActive = true,
            Phone = "07700000001",
            Url = "https://fitbrand.example",
            GymId = v2 ? "g-1" : null,
            City = new ContentPlace { Id = 1, Name = "بغداد" },
            Country = new ContentPlace { Id = 1, Name = "العراق" },
            CreatedAt = "2026-11-10T09:00:00+03:00",
        },
        new()
        {
            Id = 2,
            Name = "مكملات بروتين أصلية",
            Subtitle = "متوفرة في استقبال النادي",
            Type = "مكملات",
            Gender = "male",
            IsActive = !v2,
            GymId = v2 ? "g-1" : null,
            Country = new ContentPlace { Id = 1, Name = "العراق" },
            CreatedAt = "2026-11-02T18:20:00+03:00",
        },
        new()
        {
            Id = 1,
            Name = "تطبيق ElmeRo الجديد",
            Subtitle = "حدّث التطبيق لتجربة الكورسات الجديدة",
            Type = "المنصة",
            Gender = "both",
            IsActive = true,
            Url = "https://fitbrand.example/app",
            GymId = null,
            CreatedAt = "2026-10-21T12:00:00+03:00",
        },
    ];

    // --------------------------------------------------------------------- music

    public Task<ContentPage<MusicTrack>> GetMusicAsync(ContentQuery query, CancellationToken ct = default) =>
        Task.FromResult(Page(
        [
            new MusicTrack
            {
                // Tracks do not vary with IsV2. Source is "file" for the two storage URLs and
                // "url" for the external one, and only the last track has a null GymId.
                Id = 4,
                Name = "إحماء صباحي",
                MusicUrl = "https://api.fitbrand.example/storage/musics/warmup.mp3",
                Source = "file",
                GymId = "g-1",
                CreatedAt = "2026-11-12T08:00:00+03:00",
            },
            new MusicTrack
            {
                Id = 3,
                Name = "Cardio Mix",
                MusicUrl = "https://cdn.example.com/cardio.mp3",
                Source = "url",
                GymId = "g-1",
                CreatedAt = "2026-11-05T08:00:00+03:00",
            },
            new MusicTrack
            {
                Id = 1,
                Name = "ElmeRo Power",
                MusicUrl = "https://api.fitbrand.example/storage/musics/power.mp3",
                Source = "file",
                GymId = null,
                CreatedAt = "2026-09-01T08:00:00+03:00",
            },
        ]));

    /// <summary>
    /// Music writes do nothing with the body or id, so the three listed tracks stay the same after
    /// any create, update or delete.
    /// </summary>
    public Task CreateMusicAsync(FormBody body, CancellationToken ct = default) => Task.CompletedTask;

    public Task UpdateMusicAsync(int id, FormBody body, CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>
    /// Deleting a track completes at once; the Id still appears in the next GetMusicAsync result.
    /// </summary>
    public Task DeleteMusicAsync(int id, CancellationToken ct = default) => Task.CompletedTask;

    // ----------------------------------------------------------------- campaigns

    public Task<string> SendToMyGymAsync(string title, string message, CancellationToken ct = default) =>
        Task.FromResult("Message sent successfully");

    /// <summary>
    /// Title, Body and Audience are echoed from the input with a fixed Id 99 and 412 recipients.
    /// Status is "scheduled" when input.ScheduledAt holds any value and "sent" when it is null.
    /// ScheduledAt itself is not copied, and the new campaign is not added to the list
    /// GetCampaignsAsync returns.
    /// </summary>
    public Task<Campaign> CreateCampaignAsync(CampaignInput input, CancellationToken ct = default) =>
        Task.FromResult(new Campaign
        {
            Id = 99,
            Title = input.Title,
            Body = input.Body,
            Audience = input.Audience,
            RecipientsCount = 412,
            Status = input.ScheduledAt is null ? "sent" : "scheduled",
        });

    /// <summary>
    /// The three rows cover the statuses "scheduled", "sent" and "failed", each with a different
    /// audience type. These are "all", "expiring" with Days 7, and "players" with ids 1, 2 and 3,
    /// where RecipientsCount 3 matches the three ids.
    /// </summary>
    public Task<ContentPage<Campaign>> GetCampaignsAsync(ContentQuery query, CancellationToken ct = default) =>
        Task.FromResult(Page(
        [
            new Campaign
            {
                // The scheduled row has ScheduledAt and CreatedAt but no RecipientsCount or
                // SentAt. The sent and failed rows carry SentAt instead, and only the failed row
                // has no CreatedBy.
                Id = 3,
                Title = "عطلة يوم الجمعة",
                Body = "النادي مغلق يوم الجمعة القادم للصيانة.",
                Audience = new Audience { Type = "all" },
                Status = "scheduled",
                ScheduledAt = "2026-11-20T18:30:00+03:00",
                CreatedAt = "2026-11-15T10:00:00+03:00",
                CreatedBy = new CampaignAuthor { Id = 7, Name = "حسن علي" },
            },
            new Campaign
            {
                Id = 2,
                Title = "جدد اشتراكك",
                Body = "اشتراكك ينتهي قريباً، جدده الآن واحصل على خصم.",
                Audience = new Audience { Type = "expiring", Days = 7 },
                RecipientsCount = 38,
                Status = "sent",
                SentAt = "2026-11-12T09:00:00+03:00",
                CreatedBy = new CampaignAuthor { Id = 7, Name = "حسن علي" },
            },
            new Campaign
            {
                Id = 1,
                Title = "كورس جديد",
                Body = "أضفنا كورس تضخيم جديد لكل المشتركين.",
                Audience = new Audience { Type = "players", PlayerIds = [1, 2, 3] },
                RecipientsCount = 3,
                Status = "failed",
                SentAt = "2026-11-01T20:15:00+03:00",
            },
        ]));

    /// <summary>
    /// Cancelling changes nothing, so the scheduled campaign still reports "scheduled" on the next
    /// fetch.
    /// </summary>
    public Task CancelCampaignAsync(int id, CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>
    /// The search text is ignored, and any input, empty included, returns the same two players.
    /// Their ids 1 and 2 are among the PlayerIds of the "players" audience above.
    /// </summary>
    public Task<IReadOnlyList<PlayerOption>> SearchPlayersAsync(string search, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<PlayerOption>>(
        [
            new PlayerOption { Id = 1, Name = "علي كريم", Phone = "07701111111" },
            new PlayerOption { Id = 2, Name = "مصطفى حسين", Phone = "07702222222" },
        ]);

    // ----------------------------------------------------------------- pushes

    public Task<ContentPage<PushScheme>> GetPushesAsync(ContentQuery query, CancellationToken ct = default) =>
        Task.FromResult(Page(
        [
            new PushScheme { Id = 6, Numbers = "4 × 12", UsageCount = IsV2 ? 14 : null, CreatedAt = "2026-11-10 10:00:00" },
            new PushScheme { Id = 5, Numbers = "3 × 8-12", UsageCount = IsV2 ? 6 : null, CreatedAt = "2026-11-08 10:00:00" },
            new PushScheme { Id = 4, Numbers = "15-12-10-8", UsageCount = IsV2 ? 3 : null, CreatedAt = "2026-11-01 10:00:00" },
            new PushScheme { Id = 3, Numbers = "20-18-16-14-12-10-8-6-4", UsageCount = IsV2 ? 0 : null, CreatedAt = "2026-10-20 10:00:00" },
            new PushScheme { Id = 2, Numbers = "حتى الفشل", UsageCount = IsV2 ? 1 : null, CreatedAt = "2026-10-01 10:00:00" },
        ]));

    /// <summary>
    /// The numbers text is accepted as given and not parsed, and no row is added or changed.
    /// </summary>
    public Task CreatePushAsync(string numbers, CancellationToken ct = default) => Task.CompletedTask;

    public Task UpdatePushAsync(int id, string numbers, CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>
    /// force has no effect here: the delete completes the same way whether or not it is set.
    /// </summary>
    public Task DeletePushAsync(int id, bool force = false, CancellationToken ct = default) => Task.CompletedTask;

    // ------------------------------------------------------------------- cards

    public Task<ContentPage<GymCard>> GetCardsAsync(ContentQuery query, CancellationToken ct = default) =>
        Task.FromResult(Page(
        [
            new GymCard { Id = 5, Name = "سنوي ذهبي مع مدرب خاص", Price = "14450000", Days = "365", CreatedAt = "2026-11-10 10:00:00" },
            new GymCard { Id = 4, Name = "ستة أشهر", Price = "135000", Days = "180", CreatedAt = "2026-11-08 10:00:00" },
            new GymCard { Id = 3, Name = "ثلاثة أشهر", Price = "70000", Days = "90", CreatedAt = "2026-11-01 10:00:00" },
            new GymCard { Id = 2, Name = "شهري", Price = "25000", Days = "30", CreatedAt = "2026-10-20 10:00:00" },
            new GymCard { Id = 1, Name = "يومي", Price = "3000", Days = "1", CreatedAt = "2026-10-01 10:00:00" },
        ]));

    /// <summary>
    /// Price and days arrive as strings, matching the string Price and Days of the listed cards,
    /// such as "135000" for "180" days. Nothing is validated or stored.
    /// </summary>
    public Task CreateCardAsync(string name, string price, string days, CancellationToken ct = default) =>
        Task.CompletedTask;

    public Task UpdateCardAsync(int id, string name, string price, string days, CancellationToken ct = default) =>
        Task.CompletedTask;

    /// <summary>
    /// The deleted Id still appears in the next GetCardsAsync result.
    /// </summary>
    public Task DeleteCardAsync(int id, CancellationToken ct = default) => Task.CompletedTask;

    // ------------------------------------------------------------------ names

    public Task<ContentPage<LibraryRow>> GetNamesAsync(
        NameLibrary kind, ContentQuery query, CancellationToken ct = default) =>
        Task.FromResult(Page(
            (kind == NameLibrary.Days ? DayNames : MuscleNames)
                .Select((name, i) => new LibraryRow { Id = i + 1, Name = name, CreatedAt = "2026-10-01 10:00:00" })
                .ToList()));

    /// <summary>
    /// Name writes ignore kind and name, so both name lists always come from the static arrays.
    /// </summary>
    public Task CreateNameAsync(NameLibrary kind, string name, CancellationToken ct = default) => Task.CompletedTask;

    public Task UpdateNameAsync(NameLibrary kind, int id, string name, CancellationToken ct = default) =>
        Task.CompletedTask;

    /// <summary>
    /// force is ignored, as in the other deletes.
    /// </summary>
    public Task DeleteNameAsync(NameLibrary kind, int id, bool force = false, CancellationToken ct = default) =>
        Task.CompletedTask;

    /// <summary>
    /// Importing defaults does nothing, so the names list keeps its seven days or six muscles.
    /// </summary>
    public Task ImportDefaultsAsync(CancellationToken ct = default) => Task.CompletedTask;

    // ----------------------------------------------------------------- exercises

    public static IReadOnlyList<LibraryRow> Exercises(bool v2) =>
    [
        new LibraryRow
        {
            // With v2, this row gains MuscleId, Equipment and VideoUrl, and the next row gains
            // MuscleId only. The last two rows are the same in both shapes. This row has the
            // longest Details, the last row has the longest name, and the third has no Details at
            // all.
            Id = 4,
            Name = "ضغط بنش بالبار",
            CreatedAt = "2026-11-10 10:00:00",
            Details = "استلقِ على المقعد وثبّت القدمين على الأرض، أنزل البار ببطء حتى يلامس منتصف الصدر ثم ادفعه للأعلى مع الزفير، وحافظ على الكتفين مشدودين للخلف طوال الحركة.",
            MuscleId = v2 ? 1 : null,
            Equipment = v2 ? "بار" : null,
            VideoUrl = v2 ? "https://example.com/videos/bench-press" : null,
        },
        new LibraryRow
        {
            Id = 3,
            Name = "سحب عالي",
            Details = "اسحب البار نحو أعلى الصدر مع ضم لوحي الكتف.",
            MuscleId = v2 ? 2 : null,
            CreatedAt = "2026-11-08 10:00:00",
        },
        new LibraryRow { Id = 2, Name = "قرفصاء", CreatedAt = "2026-11-01 10:00:00" },
        new LibraryRow { Id = 1, Name = "تمرين الضغط الجانبي بالدمبل للأكتاف مع الثبات في الأعلى", Details = "ارفع الدمبل حتى مستوى الكتف.", CreatedAt = "2026-10-20 10:00:00" },
    ];

    /// <summary>
    /// The rows are rebuilt from Exercises(IsV2) on each call, so they follow the flag value at
    /// call time.
    /// </summary>
    public Task<ContentPage<LibraryRow>> GetExercisesAsync(ContentQuery query, CancellationToken ct = default) =>
        Task.FromResult(Page(Exercises(IsV2)));

    public Task CreateExerciseAsync(FormBody body, CancellationToken ct = default) => Task.CompletedTask;

    public Task UpdateExerciseAsync(int id, FormBody body, CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>
    /// Exercise writes and deletes, with or without force, leave the four rows unchanged.
    /// </summary>
    public Task DeleteExerciseAsync(int id, bool force = false, CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>
    /// The search text is ignored. Ids 101 to 105 do not overlap the gym exercise ids 1 to 4, and
    /// these rows carry no CreatedAt or Details.
    /// </summary>
    public Task<IReadOnlyList<LibraryRow>> GetPlatformExercisesAsync(string search, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<LibraryRow>>(
        [
            new LibraryRow { Id = 101, Name = "ضغط مائل بالدمبل" },
            new LibraryRow { Id = 102, Name = "تفتيح صدر بالكيبل" },
            new LibraryRow { Id = 103, Name = "سحب أرضي" },
            new LibraryRow { Id = 104, Name = "رفعة ميتة رومانية بالبار مع توقف" },
            new LibraryRow { Id = 105, Name = "اندفاع أمامي" },
        ]);

    /// <summary>
    /// The ids are ignored, so imported exercises never show up in GetExercisesAsync.
    /// </summary>
    public Task ImportExercisesAsync(IReadOnlyList<int> ids, CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>
    /// Options number the muscles from 1 by position exactly as GetNamesAsync does, but without
    /// CreatedAt, so an option Id refers to the same muscle as the names row with that Id.
    /// </summary>
    public Task<IReadOnlyList<LibraryRow>> GetMuscleOptionsAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<LibraryRow>>(
            MuscleNames.Select((name, i) => new LibraryRow { Id = i + 1, Name = name }).ToList());

    // ----------------------------------------------------------------------- util

    private static ContentPage<T> Page<T>(IReadOnlyList<T> rows) => new(rows, 1, 1, rows.Count, 25);

    /// <summary>
    /// GetNamesAsync gives each day its position plus one as Id, so the first entry gets Id 1 and
    /// the seventh Id 7. Any kind other than NameLibrary.Days falls back to MuscleNames.
    /// </summary>
    private static readonly string[] DayNames = ["السبت", "الأحد", "الاثنين", "الثلاثاء", "الأربعاء", "الخميس", "الجمعة"];

    /// <summary>
    /// Position plus one is also the muscle Id in both GetNamesAsync and GetMuscleOptionsAsync. The
    /// V2 exercises' MuscleId values 1 and 2 therefore point to the first and second entries here.
    /// </summary>
    private static readonly string[] MuscleNames = ["الصدر", "الظهر", "الأكتاف", "الذراعان", "الأرجل", "البطن"];
}
