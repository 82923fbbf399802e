/*
 * Tests drive the gym profile and personal profile pages over the signed-in demo composition from
 * DemoPages, first on the V2 flavor and then on the legacy one. Desk stands in for the file
 * picker, location service and external launcher, so the gym page gets a fixed logo and position
 * and its opened links are recorded. Each test loads a page, checks the loaded fields, lets
 * validation stop a bad save and then expects the notice that a good save sets.
 */
using ElmeRo.Core.Models;
using ElmeRo.Core.Platform;
using ElmeRo.Core.Tests.Statistics;
using ElmeRo.Core.ViewModels;
using ElmeRo.Core.ViewModels.Account;

namespace ElmeRo.Core.Tests.Security;

public class AccountPagesTests
{
    /// <summary>The desktop seams the gym page reaches: a picked logo, a fixed position, the browser.</summary>
    private sealed class Desk : IFileService, ILocationService, IExternalLauncher
    {
        /// <summary>
        /// Every URL the page asks the launcher to open, in order, so the map link can be checked.
        /// </summary>
        public List<string> Opened { get; } = [];
        public Task<FileUpload?> PickImageAsync() => Task.FromResult<FileUpload?>(new("logo.png", [1, 2], "image/png"));
        public Task<bool> SaveAsync(string suggestedName, byte[] content) => Task.FromResult(true);
        /// <summary>
        /// The latitude carries eight decimals so the test can see the page shorten it: 33.31234567
        /// is expected back as "33.312346".
        /// </summary>
        public Task<(double Latitude, double Longitude)?> GetCurrentAsync(CancellationToken ct = default)
            => Task.FromResult<(double, double)?>((33.31234567, 44.4));
        public void Open(string url) => Opened.Add(url);
    }

    [Fact]
    public async Task The_gym_profile_loads_takes_a_logo_and_the_location_checks_its_fields_and_saves()
    {
        var demo = await DemoPages.SignedInAsync();
        var desk = new Desk();
        // The record copy replaces only the file and location seams with the desk, and the desk
        // also goes in separately as the launcher.
        using var page = new GymProfileViewModel(demo.Api, demo.Session, demo.Services with { Files = desk, Location = desk },
            desk, demo.Loc, demo.Clock);

        await page.LoadAsync();

        Assert.Equal(("نادي المثال", "1", "mixed", "07700000000"), (page.Name, page.CityId, page.Gender, page.Phone));
        Assert.Equal(3, page.CityOptions.Count);
        Assert.Equal(("بغداد", demo.Loc["GymProfile_Gender_mixed"]), (page.CardCity, page.CardGender));

        await page.PickLogoCommand.ExecuteAsync(null);
        await page.UseMyLocationAsync();
        // The longitude 44.4 comes back as "44.4", so short values are not padded to six decimals.
        Assert.Equal(("logo.png", "33.312346", "44.4"), (page.LogoFileName, page.Lat, page.Long));
        page.CheckOnMapCommand.Execute(null);
        // The map link is built from the shortened latitude and the longitude as the page shows
        // them.
        Assert.Equal(["https://www.google.com/maps?q=33.312346,44.4"], desk.Opened);

        // A name of only a space counts as empty, and a latitude without a longitude raises the
        // both-coordinates error on the longitude field.
        page.Name = " ";
        page.Long = "";
        await page.SaveAsync();
        Assert.Equal(demo.Loc["GymProfile_ErrNameRequired"], page.NameError);
        Assert.Equal(demo.Loc["GymProfile_ErrBothCoordinates"], page.LongError);
        // No notice is set while field errors are present.
        Assert.Null(page.Notice);

        page.Name = "نادي جديد";
        page.Long = "44.4";
        await page.SaveAsync();
        Assert.Equal((NoticeKind.Success, demo.Loc["GymProfile_Saved"]), (page.NoticeKind, page.Notice));
        Assert.Null(page.NameError);
    }

    [Fact]
    public async Task The_profile_shows_own_details_and_devices_changes_the_password_and_ends_other_devices()
    {
        var demo = await DemoPages.SignedInAsync();
        using var page = new ProfileViewModel(demo.Api, demo.Session, demo.Services, demo.Loc, demo.Clock);

        await page.LoadAsync();

        Assert.Equal(("حسن علي", "07700000000", "حع"), (page.Name, page.Phone, page.Initials));
        // The first device is the current one and cannot be ended, and the second can.
        Assert.Equal([true, false], page.Devices.Select(d => d.IsCurrent));
        Assert.Equal([false, true], page.Devices.Select(d => d.CanEnd));
        Assert.True(page.HasOtherOpen);

        // Saving untouched details reports that nothing changed.
        await page.SaveInfoAsync();
        Assert.Equal(demo.Loc["Profile_NoChanges"], page.Notice);

        page.CurrentPassword = "secret1";
        // Three characters are below the six-character minimum, so the error is formatted with 6.
        page.NewPassword = "abc";
        page.ConfirmPassword = "abc";
        await page.ChangePasswordAsync();
        Assert.Equal(demo.Loc.Format("Profile_ErrPasswordMin", 6), page.NewPasswordError);

        page.NewPassword = page.ConfirmPassword = "Abcdef1!";
        // "Abcdef1!" scores 4: enough length, mixed case, a digit and a symbol.
        Assert.Equal(4, page.Strength);
        await page.ChangePasswordAsync();
        // On V2 the success message says other devices were signed out, and the new password and
        // its error are then cleared.
        Assert.Equal(demo.Loc["Profile_PasswordChangedOthers"], page.Notice);
        Assert.Equal(("", null), (page.NewPassword, page.NewPasswordError));

        await page.EndOthersAsync();
        Assert.Equal(demo.Loc["Sessions_EndedOthers"], page.Notice);
    }

    [Fact]
    public async Task On_legacy_the_account_pages_save_changes_only_and_check_the_password_by_signing_in()
    {
        // The same pages on the legacy flavor.
        var demo = await DemoPages.SignedInAsync(v2: false);
        using var gym = new GymProfileViewModel(demo.Api, demo.Session, demo.Services, new Desk(), demo.Loc, demo.Clock);
        await gym.LoadAsync();
        await gym.SaveAsync();
        // On legacy the gym carries a LegacyGymId and no gender label for the card, and saving
        // unchanged fields gives an Info notice.
        Assert.Equal((1, "نادي المثال", null), (gym.LegacyGymId, gym.Name, gym.CardGender));
        Assert.Equal((NoticeKind.Info, demo.Loc["Profile_NoChanges"]), (gym.NoticeKind, gym.Notice));

        using var page = new ProfileViewModel(demo.Api, demo.Session, demo.Services, demo.Loc, demo.Clock);

        await page.LoadAsync();
        page.Name = "Hasan Ali";
        await page.SaveInfoAsync();
        Assert.Equal(demo.Loc["Profile_Saved"], page.Notice);

        page.CurrentPassword = "secret1";
        page.NewPassword = page.ConfirmPassword = "secret22";
        await page.ChangePasswordAsync();

        Assert.Equal(demo.Loc["Profile_PasswordChanged"], page.Notice);
        // On legacy no devices are listed, yet the empty state is not flagged either.
        Assert.Empty(page.Devices);
        Assert.False(page.DevicesEmpty);
    }
}
