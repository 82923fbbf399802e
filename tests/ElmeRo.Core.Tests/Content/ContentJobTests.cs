/*
 * Runs one user job per test through the content view models over ContentHost, which signs in
 * against the demo API and records every IContentApi and ILibraryApi call. Each test loads a page
 * and drives its commands and forms as the UI would. It then checks the page state (rows, toasts,
 * open forms) and the arguments of the last matching call through host.Last. Setting host.Fail
 * makes a chosen call throw before the demo sees it, and this is how the in-use delete retries are
 * exercised. The legacy tests show several pages staying read-only, while legacy notifications go
 * to the own gym.
 */
using ElmeRo.Core.Content;
using ElmeRo.Core.ViewModels.Content;

namespace ElmeRo.Core.Tests.Content;

/// <summary>One test a job, through the pages PageFactory builds over ContentServices and DemoContentApi.</summary>
public class ContentJobTests
{
    [Fact]
    public async Task Advertisements_list_add_with_an_image_and_delete()
    {
        var host = await ContentHost.SignedInAsync(v2: true);
        var ads = new AdvertisementsViewModel(host.Services, host.Session, host.Loc);
        await ads.LoadAsync();

        // Rows are expected in descending id order, and the row with id 1 cannot be managed by the
        // signed-in gym.
        Assert.Equal([3, 2, 1], ads.Rows.Select(r => r.Model.Id));
        Assert.False(ads.Rows.Single(r => r.Model.Id == 1).CanManage); // the platform's ad

        ads.AddCommand.Execute(null);
        var form = ads.Form!;
        form.Name = " Summer offer ";
        form.Type = "offer";
        // The phone is typed in Arabic-Indic digits and is expected to reach the body as ASCII
        // digits, while the padding around the name is trimmed.
        form.Phone = "٠٧٧٠١٢٣٤٥٦٧";
        // An upper-case extension is still accepted as an image, and the picked file's name is
        // sent unchanged.
        host.Prompts.NextFile = ScriptedPrompts.File("promo.PNG");
        form.PickImageCommand.Execute(null);
        await form.SaveCommand.ExecuteAsync(null);

        Assert.False(ads.IsFormOpen);
        Assert.Equal(host.Loc["Content_DoneCreate"], ads.ToastText);
        var body = (FormBody)host.Last(nameof(IContentApi.CreateAdvertisementAsync))[0]!;
        // The form never set gender or is_active, so both and 1 are the values a new form starts
        // with.
        Assert.Equal(("Summer offer", "07701234567", "both", "1"), (body["name"], body["phone"], body["gender"], body["is_active"]));
        Assert.Equal("promo.PNG", body.FileOf("image")?.FileName);

        // Rows[0] is id 3; with no queued answers, ScriptedPrompts confirms the delete.
        await ads.DeleteCommand.ExecuteAsync(ads.Rows[0]);
        Assert.Equal(3, host.Last(nameof(IContentApi.DeleteAdvertisementAsync))[0]);
        Assert.Equal(host.Loc["Content_DoneDelete"], ads.ToastText);
    }

    [Fact]
    public async Task Advertisements_on_the_legacy_api_are_read_only()
    {
        var host = await ContentHost.SignedInAsync(v2: false);
        var ads = new AdvertisementsViewModel(host.Services, host.Session, host.Loc);
        await ads.LoadAsync();

        Assert.Equal(3, ads.Rows.Count);
        // Legacy rows show a place line built from the row's location, with the two parts joined
        // by a middle dot.
        Assert.True(ads.ShowPlace);
        Assert.Equal("العراق · بغداد", ads.Rows[0].PlaceText);
        // On legacy the add command does nothing, so no form opens.
        ads.AddCommand.Execute(null);
        Assert.Null(ads.Form);
    }

    [Fact]
    public async Task Music_previews_one_track_at_a_time_and_uploads_an_mp3()
    {
        var host = await ContentHost.SignedInAsync(v2: true);
        var music = new MusicViewModel(host.Services, host.Session, host.Loc);
        await music.LoadAsync();

        // Starting a second track stops the first, so only Rows[1] ends up playing even though
        // both tracks were handed to the player. The first expected URL sits under the API's
        // storage path and the second is an absolute link, so both stored forms must reach the
        // player as full URLs.
        music.TogglePlayCommand.Execute(music.Rows[0]);
        music.TogglePlayCommand.Execute(music.Rows[1]);
        Assert.Equal(["https://api.fitbrand.example/storage/musics/warmup.mp3", "https://cdn.example.com/cardio.mp3"], host.Audio.Played);
        Assert.Equal([false, true, false], music.Rows.Select(r => r.IsPlaying));
        // Finish raises the player's Stopped event, which must clear the playing flag on every
        // row.
        host.Audio.Finish();
        Assert.DoesNotContain(music.Rows, r => r.IsPlaying);

        music.AddCommand.Execute(null);
        // A .wav file is refused as soon as it is picked, with the mp3-only error, before any
        // save.
        host.Prompts.NextFile = ScriptedPrompts.File("song.wav");
        music.Form!.PickMusicCommand.Execute(null);
        Assert.Equal(host.Loc["Music_ErrMp3Only"], music.Form.Errors["music"]);
        host.Prompts.NextFile = ScriptedPrompts.File("song.mp3");
        music.Form.PickMusicCommand.Execute(null);
        music.Form.Name = "Warm up";
        await music.Form.SaveCommand.ExecuteAsync(null);

        // An uploaded file stands in for a link, so the body must carry the music file and no url
        // field.
        var body = (FormBody)host.Last(nameof(IContentApi.CreateMusicAsync))[0]!;
        Assert.Equal("song.mp3", body.FileOf("music")?.FileName);
        Assert.False(body.Has("url"));
        Assert.Equal(host.Loc["Content_DoneCreate"], music.ToastText);
    }

    [Fact]
    public async Task Notifications_compose_for_picked_players_schedule_and_read_the_history()
    {
        var host = await ContentHost.SignedInAsync(v2: true);
        var page = new NotificationsViewModel(host.Services, host.Session, host.Loc);
        var send = page.Send;
        send.Title = " Closed on Friday ";
        send.Message = "The gym is closed next Friday.";
        // Choosing the players audience opens the player search, and the second result is added;
        // the assertion below shows its id is 2.
        send.SelectAudienceCommand.Execute(send.Audiences.Single(a => a.Value == "players"));
        await send.SearchPlayersCommand.ExecuteAsync(null);
        send.AddPlayerCommand.Execute(send.PlayerResults[1]);
        // With Schedule on and no time picked, the form's default of 15:00 is used. The host clock
        // reads 14:37 Baghdad time, so that time passes the one-minute-ahead rule and is sent with
        // a +03:00 offset.
        send.Schedule = true;
        await send.SendCommand.ExecuteAsync(null);

        var sent = (CampaignInput)host.Last(nameof(IContentApi.CreateCampaignAsync))[0]!;
        Assert.Equal("Closed on Friday", sent.Title);
        Assert.Equal([2], sent.Audience.PlayerIds!);
        Assert.Equal("2026-11-15T15:00:00+03:00", sent.ScheduledAt);
        Assert.Equal(host.Loc["Notify_ResultScheduled"], send.ToastText);
        Assert.Equal("", send.Title); // the form starts over

        page.ShowHistoryTabCommand.Execute(null);
        // Only the first history row is expected to be cancellable, and cancelling it passes that
        // row's id, 3.
        Assert.Equal([true, false, false], page.History!.Rows.Select(r => r.CanCancel));
        await page.History.CancelSendCommand.ExecuteAsync(page.History.Rows[0]);
        Assert.Equal(3, host.Last(nameof(IContentApi.CancelCampaignAsync))[0]);
    }

    [Fact]
    public async Task Notifications_on_the_legacy_api_go_to_the_own_gym()
    {
        var host = await ContentHost.SignedInAsync(v2: false);
        var page = new NotificationsViewModel(host.Services, host.Session, host.Loc);
        page.Send.Title = "Hello";
        page.Send.Message = "World";
        // Legacy has no audience or schedule choice, so the send goes to SendToMyGymAsync with the
        // title and message first, and no history tab is offered.
        await page.Send.SendCommand.ExecuteAsync(null);

        Assert.Equal(["Hello", "World"], host.Last(nameof(IContentApi.SendToMyGymAsync)).Take(2));
        Assert.Equal(host.Loc["Content_DoneSend"], page.Send.ToastText);
        Assert.False(page.ShowHistory);
    }

    [Fact]
    public async Task Sets_and_reps_add_a_preset_refuse_a_duplicate_and_force_delete_one_in_use()
    {
        var host = await ContentHost.SignedInAsync(v2: true);
        var sets = new SetsRepsViewModel(host.Services, host.Session, host.Loc);
        await sets.LoadAsync();
        // A scheme that nothing uses still shows its usage count as "0".
        Assert.Equal("0", sets.Rows.Single(r => r.Model.Id == 3).UsageText);

        // The preset matches an existing scheme, so the first save is refused as a duplicate on
        // the pyramid field.
        sets.AddFromPresetCommand.Execute("15-12-10-8");
        await sets.Form!.SaveCommand.ExecuteAsync(null);
        Assert.Equal(host.Loc["Sets_ErrDuplicate"], sets.Form.Errors["pyramid"]);

        // Spaces around the dashes are accepted. The preview shows one badge per rep count, and
        // the saved text is normalized to 12-10-8.
        sets.Form.Pyramid = "12 - 10 - 8";
        Assert.Equal(["12", "10", "8"], sets.Form.PreviewBadges.Select(b => b.Text));
        await sets.Form.SaveCommand.ExecuteAsync(null);
        Assert.Equal("12-10-8", host.Last(nameof(IContentApi.CreatePushAsync))[0]);

        // Fail throws InUseException with count 3 only for the unforced delete (second argument
        // false). The page asks again, the default yes answers, and the retry with force true
        // reaches the demo.
        host.Fail = (name, args) => name == nameof(IContentApi.DeletePushAsync) && args[1] is false ? new InUseException(null, 3) : null;
        await sets.DeleteCommand.ExecuteAsync(sets.Rows[0]);
        Assert.Equal([false, true], host.Calls.Where(c => c.Name == nameof(IContentApi.DeletePushAsync)).Select(c => c.Args[1]));
        Assert.Equal(host.Loc["Content_DoneDelete"], sets.ToastText);
    }

    [Fact]
    public async Task Cards_list_and_add_with_cleaned_numbers()
    {
        var host = await ContentHost.SignedInAsync(v2: true);
        var cards = new CardsViewModel(host.Services, host.Session, host.Loc);
        await cards.LoadAsync();
        Assert.Equal(5, cards.Rows.Count);

        cards.AddCommand.Execute(null);
        cards.Form!.Name = " Monthly ";
        // The price separators and the Arabic-Indic day digits are cleaned before checking; 3651
        // days is over the 3650 limit named in the error.
        cards.Form.Price = "25 000";
        cards.Form.Days = "٣٦٥١";
        await cards.Form.SaveCommand.ExecuteAsync(null);
        Assert.Equal(host.Loc.Format("Cards_ErrDaysInvalid", 3650), cards.Form.Errors["days"]);

        cards.Form.Days = "٣٠";
        await cards.Form.SaveCommand.ExecuteAsync(null);
        // Once the days are fixed, the card is created with name, price and days as cleaned
        // strings, and the form closes.
        Assert.Equal(["Monthly", "25000", "30"], host.Last(nameof(ILibraryApi.CreateCardAsync)).Take(3));
        Assert.Null(cards.Form);
    }

    [Theory]
    [InlineData(NameLibrary.Days, 7)]
    [InlineData(NameLibrary.Muscles, 6)]
    public async Task Days_and_muscles_list_add_import_defaults_and_force_delete(NameLibrary kind, int count)
    {
        var host = await ContentHost.SignedInAsync(v2: true);
        var names = new NameLibraryViewModel(host.Services, host.Session, host.Loc, kind);
        await names.LoadAsync();
        Assert.Equal(count, names.Rows.Count);

        names.AddCommand.Execute(null);
        names.Form!.Name = "  Legs day ";
        await names.Form.SaveCommand.ExecuteAsync(null);
        Assert.Equal([kind, "Legs day"], host.Last(nameof(ILibraryApi.CreateNameAsync)).Take(2));

        await names.ImportDefaultsCommand.ExecuteAsync(null);
        Assert.Contains(host.Calls, c => c.Name == nameof(ILibraryApi.ImportDefaultsAsync));

        // DeleteNameAsync takes the kind first, so args[2] is the force flag. The unforced call
        // fails as in use with count 4, and the second prompt names that count.
        host.Fail = (name, args) => name == nameof(ILibraryApi.DeleteNameAsync) && args[2] is false ? new InUseException("", 4) : null;
        await names.DeleteCommand.ExecuteAsync(names.Rows[0]);
        Assert.Equal(host.Loc.Format("Tr_library_inUse", 4), host.Prompts.Asked[^1]);
        // The last call is the forced retry for the row with id 1.
        Assert.Equal([kind, 1, true], host.Last(nameof(ILibraryApi.DeleteNameAsync)).Take(3));
    }

    [Fact]
    public async Task Trainings_open_a_video_add_with_a_muscle_and_import_from_the_platform()
    {
        var host = await ContentHost.SignedInAsync(v2: true);
        var trainings = new TrainingsViewModel(host.Services, host.Session, host.Loc, host.Launcher);
        await trainings.LoadAsync();

        // The row's video link is handed to the launcher as is.
        trainings.OpenVideoCommand.Execute(trainings.Rows[0]);
        Assert.Equal(["https://example.com/videos/bench-press"], host.Launcher.Opened);

        trainings.AddCommand.Execute(null);
        var form = (ExerciseFormViewModel)trainings.Form!;
        // The form loads its muscle choices, and the id of the chosen muscle goes out as the
        // string muscle_id.
        Assert.Equal(7, form.Muscles.Count);
        form.Name = "Deadlift";
        form.Muscle = form.Muscles.Single(m => m.Id == 2);
        await form.SaveCommand.ExecuteAsync(null);
        var body = (FormBody)host.Last(nameof(ILibraryApi.CreateExerciseAsync))[0]!;
        Assert.Equal(("Deadlift", "2"), (body["name"], body["muscle_id"]));

        trainings.ImportPlatformCommand.Execute(null);
        // Import replaces the page's form with a platform picker. Toggling rows 0 and 2 selects
        // ids 101 and 103, and a successful import closes the form.
        var import = (PlatformImportViewModel)trainings.Form!;
        import.ToggleCommand.Execute(import.Rows[0]);
        import.ToggleCommand.Execute(import.Rows[2]);
        await import.ImportCommand.ExecuteAsync(null);
        Assert.Equal([101, 103], (IReadOnlyList<int>)host.Last(nameof(ILibraryApi.ImportExercisesAsync))[0]!);
        Assert.False(trainings.IsFormOpen);
    }

    [Fact]
    public async Task Trainings_on_the_legacy_api_cannot_edit_or_show_videos()
    {
        var host = await ContentHost.SignedInAsync(v2: false);
        var trainings = new TrainingsViewModel(host.Services, host.Session, host.Loc, host.Launcher);
        await trainings.LoadAsync();

        // Legacy rows lose both editing and video, and EditCommand leaves Form null.
        Assert.DoesNotContain(trainings.Rows, r => r.CanEdit || r.HasVideo);
        trainings.EditCommand.Execute(trainings.Rows[0]);
        Assert.Null(trainings.Form);
    }
}
