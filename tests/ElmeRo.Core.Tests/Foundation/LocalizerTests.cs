/*
 * Tests the localizer's lookups, formatting, and key fallback, and the change notifications
 * bindings rely on when the language switches.
 */
using System.ComponentModel;
using ElmeRo.Core.Localization;

namespace ElmeRo.Core.Tests.Foundation;

public class LocalizerTests
{
    [Fact]
    public void Switching_language_changes_culture_and_direction_and_tells_the_bindings()
    {
        var loc = new Localizer("english");
        var raised = new List<string?>();
        ((INotifyPropertyChanged)loc).PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        Assert.Equal(("en", "en-US", false), (loc.Language, loc.Culture.Name, loc.IsRightToLeft));
        Assert.Equal("You're offline. Check your internet connection and try again.", loc["Login_ErrorOffline"]);
        Assert.Equal("Page 2 of 5 (1234 results)", loc.Format("Common_PageOf", 2, 5, 1234));
        // An unknown key comes back as itself rather than throwing.
        Assert.Equal("No_Such_Key", loc["No_Such_Key"]);

        loc.SetLanguage("ar");

        Assert.Equal(("ar", "ar-IQ", true), (loc.Language, loc.Culture.Name, loc.IsRightToLeft));
        // A single switch raises exactly these four names in this order; "Item[]" refreshes
        // indexer bindings such as loc[key].
        Assert.Equal(["Item[]", "Language", "Culture", "IsRightToLeft"], raised);
        // Asking again for the same language, in other case and with padding, raises nothing.
        loc.SetLanguage("AR ");
        Assert.Equal(4, raised.Count);
    }

    /// <summary>
    /// A key from the training table must resolve to text other than the key itself, which shows
    /// that table is loaded as well.
    /// </summary>
    [Fact]
    public void The_training_table_is_read_after_the_main_one()
        => Assert.NotEqual("Tr_copy_suffix", new Localizer(Localizer.English)["Tr_copy_suffix"]);
}
