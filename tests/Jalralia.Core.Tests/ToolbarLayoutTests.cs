using Jalralia.Core;

namespace Jalralia.Core.Tests;

public class ToolbarLayoutTests
{
    [Fact]
    public void SavedListDropsUnknownIdsAndRepeats()
    {
        var visible = ToolbarLayout.Resolve(["Pen", "Magic wand", "Arrow", "Pen"]);
        Assert.Equal(["Select / move", "Pen", "Arrow"], visible);
        var hidden = ToolbarLayout.Hidden(visible);
        Assert.Equal(ToolbarLayout.All.Count - 3, hidden.Count);
        Assert.Equal(ToolbarLayout.All.Except(visible), hidden);
    }

    [Theory]
    [InlineData(new string[0], new[] { "Select / move" })]
    [InlineData(new[] { "Text", "Select / move", "Blur" }, new[] { "Select / move", "Text", "Blur" })]
    [InlineData(new[] { "Redact", "Crop" }, new[] { "Select / move", "Crop" })]
    public void SelectMoveIsAlwaysFirst(string[] saved, string[] expected) =>
        Assert.Equal(expected, ToolbarLayout.Resolve(saved));

    [Fact]
    public void NoSavedListGivesEveryToolAndHidesNone()
    {
        Assert.Equal(ToolbarLayout.All, ToolbarLayout.Resolve(null));
        Assert.Equal("Select / move", ToolbarLayout.All[0]);
        Assert.Empty(ToolbarLayout.Hidden(ToolbarLayout.All));
    }
}
