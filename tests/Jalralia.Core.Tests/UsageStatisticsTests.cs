namespace Jalralia.Core.Tests;

public sealed class UsageStatisticsTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("jalralia-usage-").FullName;
    // 10 May 2024 is a Friday; its week runs from Monday 6 May to Sunday 12 May.
    private static readonly DateTime Friday = new(2024, 5, 10, 9, 0, 0);

    public void Dispose() => Directory.Delete(folder, true);

    private string StatisticsFile => Path.Combine(folder, "statistics.json");

    [Fact]
    public void RepositoryRecordsSavesAndReloads()
    {
        var repository = new UsageRepository(folder);
        var raised = new List<IReadOnlyList<string>>();
        repository.Changed += raised.Add;
        for (int i = 0; i < 10; i++) repository.Capture("Area", Friday);
        repository.Edit("Arrow", 15, Friday);
        Assert.Equal(["captures-10"], raised[9]);
        Assert.Equal(["perfectionist"], raised[10]);
        var reloaded = new UsageRepository(folder);
        Assert.Null(reloaded.Warning);
        Assert.Equal(10, reloaded.Data.Today(Friday));
        Assert.Equal("Area", reloaded.Data.FavouriteMethod);
        Assert.Equal("Arrow", reloaded.Data.FavouriteTool);
        Assert.Equal(Friday, reloaded.Data.Unlocked["perfectionist"]);
    }

    [Theory]
    [InlineData("{not json")]
    [InlineData("null")]
    [InlineData("{\"CapturesByDay\":{\"2024-13-45\":1}}")]
    public void UnreadableFileIsKeptAsInvalidCopy(string content)
    {
        File.WriteAllText(StatisticsFile, content);
        var repository = new UsageRepository(folder);
        Assert.StartsWith("Local statistics could not be read.", repository.Warning);
        Assert.Equal(0, repository.Data.Total);
        var copy = Assert.Single(Directory.GetFiles(folder, "statistics.json.invalid-*"));
        Assert.Equal(content, File.ReadAllText(copy));
        Assert.Equal(content, File.ReadAllText(StatisticsFile));
    }

    [Fact]
    public void OverflowingCounterWarnsWithoutSavingOrRaising()
    {
        var repository = new UsageRepository(folder);
        repository.Data.CaptureMethods["Area"] = long.MaxValue;
        repository.Changed += _ => Assert.Fail("Changed must not be raised.");
        repository.Capture("Area", Friday);
        Assert.StartsWith("Statistics could not be updated.", repository.Warning);
        Assert.False(File.Exists(StatisticsFile));
    }

    [Fact]
    public void FailedSaveWarnsButStillRaises()
    {
        var repository = new UsageRepository(folder);
        Directory.CreateDirectory(StatisticsFile + ".tmp");
        bool raised = false;
        repository.Changed += _ => raised = true;
        repository.Capture("Area", Friday);
        Assert.True(raised);
        Assert.StartsWith("Statistics are available for this session but could not be saved.", repository.Warning);
        Assert.Equal(1, repository.Data.Total);
    }

    [Fact]
    public void PeriodsRunMondayToSundayAndByMonth()
    {
        var data = new UsageStatistics { CapturesByDay = new() { ["2024-04-30"] = 1, ["2024-05-05"] = 2, ["2024-05-06"] = 4, ["2024-05-10"] = 8, ["2024-05-12"] = 16, ["2024-05-13"] = 32 } };
        Assert.Equal(8, data.Today(Friday));
        Assert.Equal(28, data.ThisWeek(Friday));
        Assert.Equal(28, data.ThisWeek(new DateTime(2024, 5, 12, 23, 0, 0)));
        Assert.Equal(62, data.ThisMonth(Friday));
        Assert.Equal("2024-05-13", data.BestDay);
    }

    [Fact]
    public void TiesGoToEarliestKeyAndEmptyHasPlaceholders()
    {
        var data = new UsageStatistics { CapturesByDay = new() { ["2024-05-02"] = 3, ["2024-05-01"] = 3 }, CaptureMethods = new() { ["Window"] = 2, ["Area"] = 2 } };
        Assert.Equal("2024-05-01", data.BestDay);
        Assert.Equal("Area", data.FavouriteMethod);
        Assert.Equal("No captures yet", new UsageStatistics().BestDay);
        Assert.Equal("None yet", data.FavouriteTool);
    }

    [Theory]
    [InlineData("2024-05-10", 50, 0, "captures-10,captures-50,weekly-50,friday-survivor")]
    [InlineData("2024-05-09", 50, 0, "captures-10,captures-50,weekly-50")]
    [InlineData("2024-05-06", 100, 0, "captures-10,captures-50,captures-100,weekly-50,weekly-100")]
    [InlineData("2024-01-01", 1000, 500, "captures-10,captures-50,captures-100,captures-250,captures-500,captures-1000,arrow-addict")]
    [InlineData("2024-05-10", 9, 499, "")]
    public void UnlockRules(string day, long captures, long arrows, string expected)
    {
        var data = new UsageStatistics { CapturesByDay = new() { [day] = captures }, AnnotationTools = new() { ["Arrow"] = arrows } };
        Assert.Equal(expected, string.Join(",", data.CheckAchievements(Friday)));
        Assert.Empty(data.CheckAchievements(Friday.AddDays(1)));
    }

    [Theory]
    [InlineData(14, false)]
    [InlineData(15, true)]
    public void PerfectionistNeedsFifteenEdits(int edits, bool unlocked)
    {
        var data = new UsageStatistics();
        Assert.Equal(unlocked, data.RecordEdit(null, edits, Friday).Contains("perfectionist"));
        Assert.Empty(data.AnnotationTools);
    }

    [Theory]
    [InlineData("2024-5-1", 1, 0, 0)]
    [InlineData("2024-05-01", -1, 0, 0)]
    [InlineData("2024-05-01", 1, -1, 0)]
    [InlineData("2024-05-01", long.MaxValue, 0, 1)]
    [InlineData("2024-05-01", 9223372036853775808, 0, 0)]
    public void ValidateRejectsBadCounts(string day, long captures, long method, long nextDay)
    {
        var data = new UsageStatistics { CapturesByDay = new() { [day] = captures, ["2024-05-02"] = nextDay }, CaptureMethods = new() { ["Area"] = method } };
        Assert.Throws<InvalidOperationException>(data.Validate);
    }

    [Fact]
    public void ValidateReplacesMissingCollections()
    {
        var data = new UsageStatistics { CapturesByDay = null!, CaptureMethods = null!, AnnotationTools = null!, Unlocked = null! };
        data.Validate();
        Assert.Empty(data.CheckAchievements(Friday));
    }
}
