/*
 * Covers greeting lines chosen by name, tone, hour and variant; the seasonal icon calendar with
 * its events, year range and next-event lookup; theme lookup and contrast; and how the
 * capture-destination switches combine.
 */
namespace Jalralia.Core.Tests;

/// <summary>Greetings, seasonal icons, themes and the capture destination.</summary>
public sealed class PersonalisationTests
{
    /// <summary>
    /// Hours 0-11 read morning, 12-17 afternoon and 18-23 evening.
    /// </summary>
    [Theory]
    [InlineData(0, "morning")]
    [InlineData(11, "morning")]
    [InlineData(12, "afternoon")]
    [InlineData(17, "afternoon")]
    [InlineData(18, "evening")]
    [InlineData(23, "evening")]
    public void GreetingFollowsTimeOfDay(int hour, string when)
    {
        Assert.Equal($"Good {when}, Sam. Ready to capture and explain?", Greetings.Choose("Sam", "Professional", new DateTime(2024, 5, 10, hour, 30, 0), 0));
    }

    /// <summary>
    /// Whitespace and control characters are stripped, so tab, bell, spaces and newline leave
    /// SamLee; a blank name drops the address and capitalises the line; an unknown tone with
    /// variant -1 still yields a line.
    /// </summary>
    [Theory]
    [InlineData("  Sam\t\u0007Lee \n", "Playful", 1, "SamLee, your screenshots aren't going to annotate themselves.")]
    [InlineData("   ", "Playful", 1, "Your screenshots aren't going to annotate themselves.")]
    [InlineData(null, "Friendly", 1, "Hey! What are we capturing today?")]
    [InlineData("Sam", "Unknown tone", -1, "Good morning, Sam! What are we capturing today?")]
    public void GreetingCleansNameAndPicksToneLine(string? name, string tone, int variant, string expected)
    {
        Assert.Equal(expected, Greetings.Choose(name, tone, new DateTime(2024, 5, 10, 8, 0, 0), variant));
    }

    [Fact]
    public void GreetingNameIsCutToFortyCharacters()
    {
        // A 50-character name keeps only its first 40.
        Assert.Equal("Welcome back, " + new string('x', 40) + ". Your workspace is ready.", Greetings.Choose(new string('x', 50), "Professional", DateTime.Now, 1));
    }

    /// <summary>
    /// Easter Sunday moves with the year, and these cases land in both March and April.
    /// </summary>
    [Theory]
    [InlineData(2008, 3, 23)]
    [InlineData(2019, 4, 21)]
    [InlineData(2024, 3, 31)]
    [InlineData(2038, 4, 25)]
    public void EasterFallsOnItsSunday(int year, int month, int day)
    {
        Assert.Equal(new DateTime(year, month, day), Assert.Single(IconCalendar.Events(year, "other"), e => e.Id == "easter").Date);
    }

    /// <summary>
    /// Diwali comes from a per-year list: in one year india falls a day later than other regions,
    /// and the last year tested is not listed.
    /// </summary>
    [Theory]
    [InlineData(2026, "other", "2026-11-08")]
    [InlineData(2027, "india", "2027-10-29")]
    [InlineData(2027, "other", "2027-10-28")]
    [InlineData(2028, "india", null)]
    public void DiwaliIsListedOnlyForKnownYears(int year, string region, string? date)
    {
        Assert.Equal(date, IconCalendar.Events(year, region).SingleOrDefault(e => e.Id == "diwali")?.Date.ToString("yyyy-MM-dd"));
    }

    /// <summary>
    /// Both years lie outside the calendar's range, so no events are listed.
    /// </summary>
    [Theory]
    [InlineData(1899)]
    [InlineData(9999)]
    public void YearsOutsideRangeHaveNoEvents(int year) => Assert.Empty(IconCalendar.Events(year, "other"));

    /// <summary>
    /// On the test day Christmas replaces the normal icon only when automatic icons are on; an
    /// enabled Halloween does not apply that day; an unknown normal icon falls back to teal.
    /// </summary>
    [Theory]
    [InlineData("violet", true, "christmas", "christmas")]
    [InlineData("violet", true, "halloween", "violet")]
    [InlineData("violet", false, "christmas", "violet")]
    [InlineData("no-such-icon", true, "halloween", "teal")]
    public void ResolveUsesEnabledEventOfTheDay(string normal, bool automatic, string enabled, string expected)
    {
        Assert.Equal(expected, IconCalendar.Resolve(normal, automatic, [enabled], "other", new DateTime(2024, 12, 25, 15, 0, 0)));
    }

    [Fact]
    public void NextFindsTheComingEnabledEventIntoNextYear()
    {
        // From the day after Christmas the next enabled event is New Year in the following year;
        // at the top of the range there is no following year, and a null list has nothing to find.
        var next = IconCalendar.Next(new DateTime(2024, 12, 26), ["new-year", "halloween"], "other");
        Assert.Equal(new IconEvent("new-year", new DateTime(2025, 1, 1)), next);
        Assert.Null(IconCalendar.Next(new DateTime(9998, 12, 26), ["new-year"], "other"));
        Assert.Null(IconCalendar.Next(new DateTime(2024, 1, 1), null, "other"));
    }

    /// <summary>
    /// Lookup ignores case, and null or unknown ids give obsidian.
    /// </summary>
    [Theory]
    [InlineData("PEARL", "pearl")]
    [InlineData(null, "obsidian")]
    [InlineData("sepia", "obsidian")]
    public void ThemeLookupIgnoresCaseAndFallsBack(string? id, string expected) => Assert.Equal(expected, ThemeCatalog.Get(id).Id);

    /// <summary>
    /// The WCAG ratio is (lighter + 0.05) / (darker + 0.05) on relative luminance, so black and
    /// white give 21 in either order and equal colours give 1.
    /// </summary>
    [Theory]
    [InlineData("#000000", "#FFFFFF", 21)]
    [InlineData("#FFFFFF", "#000000", 21)]
    [InlineData("#777777", "#777777", 1)]
    [InlineData("#FFFFFF", "#777777", 4.48)]
    public void ContrastIsTheWcagRatio(string first, string second, double expected)
    {
        Assert.Equal(expected, ThemeCatalog.Contrast(first, second), 2);
    }

    /// <summary>
    /// Clipboard-only forces copying on and turns editor and history off whatever was asked;
    /// otherwise copying follows autoCopy and the other two pass through.
    /// </summary>
    [Theory]
    [InlineData(true, false, true, true, true, true, false, false)]
    [InlineData(false, false, true, true, false, false, true, true)]
    [InlineData(false, true, false, false, true, false, false, false)]
    public void DestinationClipboardOnlyOverridesEditorAndHistory(bool clipboardOnly, bool autoCopy, bool openEditor, bool history, bool copy, bool onlyClipboard, bool editor, bool retain)
    {
        Assert.Equal(new CaptureDestination(copy, onlyClipboard, editor, retain), CaptureDestination.Resolve(clipboardOnly, autoCopy, openEditor, history));
    }
}
