/*
 * Checks the content rules for cards, set schemes, notifications, library items and access using
 * fixed inputs, plus two flows that reach them through a view model or LibraryDelete. Validators
 * return a localization key on failure and null on success, so each case pairs an input with the
 * key it expects. Many cases feed Arabic-Indic digits, Arabic separators or padded text, to show
 * that values are normalized before any range check. Times are judged in Baghdad time from a
 * FixedClock, so the results do not depend on the machine's clock or time zone.
 */
using ElmeRo.Core.Auth;
using ElmeRo.Core.Content;
using ElmeRo.Core.ViewModels.Content;
using ElmeRo.Core.Tests.Support;

namespace ElmeRo.Core.Tests.Content;

public class ContentRulesTests
{
    /// <summary>
    /// Spaces and Arabic thousands separators are removed and a decimal part is allowed, but zero,
    /// negatives, exponents and a bare leading point are refused.
    /// </summary>
    [Theory]
    [InlineData("25 000", null)]
    [InlineData("٢٥٬٠٠٠.50", null)]
    [InlineData("", "Cards_ErrPriceRequired")]
    [InlineData("0", "Cards_ErrPriceInvalid")]
    [InlineData("-5", "Cards_ErrPriceInvalid")]
    [InlineData("1e3", "Cards_ErrPriceInvalid")]
    [InlineData(".5", "Cards_ErrPriceInvalid")]
    public void Card_price_rules(string price, string? error) => Assert.Equal(error, CardRules.ValidatePrice(price));

    /// <summary>
    /// Days must be a whole number from 1 to 3650 once spaces are removed; blank text fails as
    /// Required rather than Invalid.
    /// </summary>
    [Theory]
    [InlineData("1", null)]
    [InlineData("3 650", null)]
    [InlineData("3651", "Cards_ErrDaysInvalid")]
    [InlineData("0", "Cards_ErrDaysInvalid")]
    [InlineData("30.5", "Cards_ErrDaysInvalid")]
    [InlineData(" ", "Cards_ErrDaysRequired")]
    public void Card_days_rules(string days, string? error) => Assert.Equal(error, CardRules.ValidateDays(days));

    /// <summary>
    /// Stored prices and days with separators or Arabic-Indic digits open in the editor as plain
    /// ASCII digits.
    /// </summary>
    [Fact]
    public void A_card_typed_with_separators_opens_as_plain_digits() =>
        Assert.Equal(new CardValues("Gold", "25000", "30"), CardRules.ToValues(new GymCard { Name = "Gold", Price = "25,000", Days = "٣٠" }));

    /// <summary>
    /// A count, then ×, x or *, optionally with the word sets, then a rep value parses as Fixed.
    /// Dash or Arabic-comma lists parse as Pyramid with one set per value. Text with no leading
    /// count or no digits gives 0 sets and empty reps.
    /// </summary>
    [Theory]
    [InlineData("3 × 8-12", SchemeMode.Fixed, 3, "8-12")]
    [InlineData("4x12", SchemeMode.Fixed, 4, "12")]
    [InlineData("3 sets * 10", SchemeMode.Fixed, 3, "10")]
    [InlineData("15-12-10-8", SchemeMode.Pyramid, 4, "15-12-10-8")]
    [InlineData("١٢، ١٠، ٨", SchemeMode.Pyramid, 3, "12-10-8")]
    [InlineData("x 10", SchemeMode.Fixed, 0, "")]
    [InlineData("حتى الفشل", SchemeMode.Pyramid, 0, "")]
    public void Schemes_parse_fixed_and_pyramid_spellings(string numbers, SchemeMode mode, int sets, string reps)
    {
        var parsed = SchemeText.Parse(numbers);
        Assert.Equal((mode, sets, reps), (parsed.Mode, parsed.Sets, parsed.Reps));
    }

    /// <summary>
    /// The set count stays at 50 while PerSet holds only 20 entries.
    /// </summary>
    [Fact]
    public void Fifty_sets_keep_their_count_but_list_twenty()
    {
        var parsed = SchemeText.Parse("50 × 10");
        Assert.Equal((50, 20), (parsed.Sets, parsed.PerSet.Count));
    }

    /// <summary>
    /// A bare number opens as 1 set of that many reps. A pyramid, or text that does not parse,
    /// opens in pyramid mode with 4 sets and 12 reps as defaults and keeps the raw text.
    /// </summary>
    [Theory]
    [InlineData("10", SchemeMode.Fixed, "1", "10", "")]
    [InlineData("15-12-10-8", SchemeMode.Pyramid, "4", "12", "15-12-10-8")]
    [InlineData("until failure", SchemeMode.Pyramid, "4", "12", "until failure")]
    public void A_stored_scheme_opens_in_the_editor(string numbers, SchemeMode mode, string sets, string reps, string pyramid)
    {
        var v = SchemeText.ToValues(numbers);
        Assert.Equal(new SchemeValues(mode, sets, reps, pyramid), v);
    }

    [Fact]
    public void Scheme_rules_refuse_bad_sets_reps_pyramids_and_duplicates_across_spellings()
    {
        // Duplicates are compared by parsed meaning, so 4x12 matches the fixed 4 × 12 and a
        // slash-separated pyramid matches the dashed one.
        PushScheme[] existing = [new() { Id = 6, Numbers = "4x12" }, new() { Id = 4, Numbers = "15-12-10-8" }];
        var fixedValues = new SchemeValues(SchemeMode.Fixed, "4", "12", "");

        // More than 20 sets fails, while 20 written in Arabic-Indic digits passes.
        Assert.Equal("Sets_ErrSets", SchemeText.ValidateSets(fixedValues with { Sets = "21" }));
        Assert.Null(SchemeText.ValidateSets(fixedValues with { Sets = "٢٠" }));
        // A fixed scheme's reps may be one value or a range; a three-part list is refused.
        Assert.Equal("Sets_ErrReps", SchemeText.ValidateReps(fixedValues with { Reps = "8-10-12" }, existing, null));
        Assert.Equal("Sets_ErrDuplicate", SchemeText.ValidateReps(fixedValues, existing, null));
        // Passing the edited row's id leaves that row out of the duplicate check.
        Assert.Null(SchemeText.ValidateReps(fixedValues, existing, editingId: 6));
        var pyramid = new SchemeValues(SchemeMode.Pyramid, "", "", "12");
        Assert.Equal("Sets_ErrPyramid", SchemeText.ValidatePyramid(pyramid, existing, null));
        Assert.Equal("Sets_ErrDuplicate", SchemeText.ValidatePyramid(pyramid with { Pyramid = "15/12/10/8" }, existing, null));
        // Format normalizes digits and padding and joins sets and reps with ×.
        Assert.Equal("4 × 12", SchemeText.Format(fixedValues with { Sets = " ٤" }));
    }

    [Fact]
    public void Schedules_must_be_a_minute_ahead_in_Baghdad_time()
    {
        var clock = new FixedClock(new DateTimeOffset(2026, 11, 15, 11, 0, 0, TimeSpan.Zero)); // 14:00 in Baghdad
        // BaghdadNow is the clock's UTC time moved three hours ahead.
        Assert.Equal(new DateTime(2026, 11, 15, 14, 0, 0), NotificationRules.BaghdadNow(clock));
        Assert.Equal("Notify_ErrScheduleRequired", NotificationRules.ValidateSchedule(null, clock));
        // Thirty seconds ahead is not enough, while a full minute ahead passes.
        Assert.Equal("Notify_ErrScheduleFuture", NotificationRules.ValidateSchedule(new DateTime(2026, 11, 15, 14, 0, 30), clock));
        Assert.Null(NotificationRules.ValidateSchedule(new DateTime(2026, 11, 15, 14, 1, 0, DateTimeKind.Utc), clock));
        // ToBaghdadIso writes the wall time unchanged with a +03:00 offset.
        Assert.Equal("2026-11-15T14:01:00+03:00", NotificationRules.ToBaghdadIso(new DateTime(2026, 11, 15, 14, 1, 0)));
    }

    [Fact]
    public void A_schedule_picked_in_the_form_is_checked_against_the_clock()
    {
        var host = new ContentHost();
        // The default schedule date and time come from the host clock (14:37 Baghdad). A pick of
        // 14:37 is not a minute ahead, so Validate fails on scheduled_at alone, and an impossible
        // hour such as 25:00 gives no ScheduledAt.
        var send = new SendNotificationViewModel(
            new ContentServices(new Demo.DemoContentApi(new Api.FeatureFlags(Api.ApiFlavor.V2)), host.Prompts, host.Audio, new Api.FeatureFlags(Api.ApiFlavor.V2), host.Clock),
            SignedIn(Role.Captain), host.Loc) { Title = "t", Message = "m", Schedule = true };

        Assert.Equal((new DateTime(2026, 11, 15), "15:00"), (send.ScheduledDate, send.ScheduledTime));
        send.ScheduledTime = "١٤:٣٧";
        Assert.False(send.Validate());
        Assert.Equal(["scheduled_at"], send.Errors.Fields);
        send.ScheduledTime = "25:00";
        Assert.Null(send.ScheduledAt);
    }

    /// <summary>
    /// Days for an expiring audience must be a whole number from 1 to 60, including Arabic-Indic
    /// digits; 7.0 is refused.
    /// </summary>
    [Theory]
    [InlineData("7", null)]
    [InlineData("٦٠", null)]
    [InlineData("61", "Notify_ErrDays")]
    [InlineData("0", "Notify_ErrDays")]
    [InlineData("-5", "Notify_ErrDays")]
    [InlineData("7.0", "Notify_ErrDays")]
    public void Expiring_days_rules(string days, string? error) => Assert.Equal(error, NotificationRules.ValidateDays(days));

    [Fact]
    public void Notification_rules_for_text_players_audience_and_cancelling()
    {
        // A 100-character title passes even with padding around it, a 501-character message fails,
        // and both zero and 201 players fail, each with its own key.
        Assert.Equal("Notify_ErrTitleRequired", NotificationRules.ValidateTitle("   "));
        Assert.Null(NotificationRules.ValidateTitle(" " + new string('a', 100) + " "));
        Assert.Equal("Notify_ErrMax", NotificationRules.ValidateMessage(new string('a', 501)));
        Assert.Equal("Notify_ErrPlayersRequired", NotificationRules.ValidatePlayers(0));
        Assert.Equal("Notify_ErrPlayersMax", NotificationRules.ValidatePlayers(201));

        // ToAudience keeps only the fields its type uses: days for expiring and neither ids nor
        // days for all.
        var expiring = NotificationRules.ToAudience("expiring", [1, 2], 10);
        Assert.Equal((null, 10), (expiring.PlayerIds, expiring.Days));
        var all = NotificationRules.ToAudience("all", [1], 10);
        Assert.Equal((null, null), (all.PlayerIds, all.Days));

        var campaign = NotificationRules.ToCampaign(" t ", " m ", all, null);
        Assert.Equal(("t", "m", null), (campaign.Title, campaign.Body, campaign.ScheduledAt));
        // Only the status decides cancelling: scheduled can be cancelled and sending cannot.
        Assert.True(NotificationRules.CanCancel(new Campaign { Status = "scheduled" }));
        Assert.False(NotificationRules.CanCancel(new Campaign { Status = "sending" }));
    }

    /// <summary>
    /// Empty passes because the link is optional, and a padded https link passes after trimming,
    /// while ftp and relative paths fail.
    /// </summary>
    [Theory]
    [InlineData("", null)]
    [InlineData(" https://youtu.be/x ", null)]
    [InlineData("ftp://host/v.mp4", "Tr_errors_videoUrl")]
    [InlineData("/videos/1", "Tr_errors_videoUrl")]
    public void Exercise_video_links_are_optional_http_links(string url, string? error) =>
        Assert.Equal(error, LibraryRules.ValidateVideoUrl(url));

    [Fact]
    public void Exercise_rules_for_name_image_and_body()
    {
        Assert.Equal("Tr_errors_nameRequired", LibraryRules.ValidateName("  "));
        // An over-long link fails on length, a webp file on type, and a JPG one byte over 2 MiB on
        // size, so the upper-case extension counts as an image.
        Assert.Equal("Tr_errors_tooLong", LibraryRules.ValidateVideoUrl("https://x/" + new string('a', 500)));
        Assert.Equal("Tr_errors_imageType", LibraryRules.ValidateImage(ScriptedPrompts.File("a.webp")));
        Assert.Equal("Tr_errors_imageSize", LibraryRules.ValidateImage(ScriptedPrompts.File("a.JPG", 2 * 1024 * 1024 + 1)));

        // Blank details are dropped rather than sent empty. The full library body adds the video
        // link, the muscle id as text and the equipment, and the picker body leaves all three out.
        var values = new ExerciseValues(" Squat ", "  ", null, " https://v.example ", 3, " bar ");
        var full = LibraryRules.ToBody(values, forFullLibrary: true);
        Assert.Equal(("Squat", false, "https://v.example", "3", "bar"),
            (full["name"], full.Has("details"), full["video_url"], full["muscle_id"], full["equipment"]));
        var picker = LibraryRules.ToBody(values, forFullLibrary: false);
        Assert.False(picker.Has("video_url") || picker.Has("muscle_id") || picker.Has("equipment"));
    }

    [Fact]
    public async Task Deleting_a_library_item_in_use_asks_again_and_forces_only_on_v2()
    {
        var host = new ContentHost();
        var svc = new ContentServices(new Demo.DemoContentApi(new Api.FeatureFlags(Api.ApiFlavor.V2)), host.Prompts, host.Audio,
            new Api.FeatureFlags(Api.ApiFlavor.V2), host.Clock);
        var forced = new List<bool>();
        Exception? failure = null;
        // This Delete fails as in use unless forced and records each force flag it was given.
        Task Delete(bool force) { forced.Add(force); return force ? Task.CompletedTask : throw new InUseException("used", 2); }

        // Both prompts are answered yes by default, so the item is confirmed, found in use,
        // confirmed again and deleted with force.
        await LibraryDelete.RunAsync(svc, host.Loc, "Chest", v2: true, Delete, () => Task.CompletedTask, e => failure = e);
        Assert.Equal([false, true], forced);
        Assert.Equal([host.Loc.Format("Content_ConfirmDelete", "Chest"), host.Loc.Format("Tr_library_inUse", 2)], host.Prompts.Asked);

        forced.Clear();
        // Yes to the first prompt and no to the in-use prompt stops after the failed attempt
        // without reporting a failure.
        host.Prompts.Answers.Enqueue(true);
        host.Prompts.Answers.Enqueue(false);
        await LibraryDelete.RunAsync(svc, host.Loc, "Chest", v2: true, Delete, () => Task.CompletedTask, e => failure = e);
        Assert.Equal([false], forced);
        Assert.Null(failure);

        // On legacy there is no forced retry, so the InUseException goes to the error callback,
        // and a blank name falls back to the generic this-item text in the prompt.
        await LibraryDelete.RunAsync(svc, host.Loc, " ", v2: false, Delete, () => Task.CompletedTask, e => failure = e);
        Assert.IsType<InUseException>(failure);
        Assert.Equal(host.Loc.Format("Content_ConfirmDelete", host.Loc["Content_ThisItem"]), host.Prompts.Asked[^1]);
    }

    /// <summary>
    /// Dev and Admin on v2 may do all three. A captain may view ads only on legacy, uses campaigns
    /// only on v2 and never manages ads, and a player on v2 may do none of these.
    /// </summary>
    [Theory]
    [InlineData(Role.Dev, true, true, true, true)]
    [InlineData(Role.Admin, true, true, true, true)]
    [InlineData(Role.Captain, true, false, false, true)]
    [InlineData(Role.Captain, false, true, false, false)]
    [InlineData(Role.Player, true, false, false, false)]
    public void Who_may_view_and_manage_ads_and_campaigns(Role role, bool v2, bool viewAds, bool manageAds, bool campaigns) =>
        Assert.Equal((viewAds, manageAds, campaigns),
            (ContentAccess.CanViewAds(role, v2), ContentAccess.CanManageAds(role, v2), ContentAccess.CanUseCampaigns(role, v2)));

    /// <summary>
    /// Builds a session whose role comes from the lower-cased enum name in the user's Rule, without
    /// going through login.
    /// </summary>
    private static SessionContext SignedIn(Role role)
    {
        var session = new SessionContext();
        session.Set(new Session("t", new Models.User { Rule = new Models.Rule { Name = role.ToString().ToLowerInvariant() } }));
        return session;
    }
}
