/*
 * Tests a tab list over plain strings: opening a tab makes it active, Cycle finds a neighbour,
 * closing asks a callback first, and tabs are matched by reference.
 */
using Jalralia.Core;

namespace Jalralia.Core.Tests;

public class DocumentTabsTests
{
    private static (DocumentTabs<string> Tabs, string A, string B, string C) Three()
    {
        var tabs = new DocumentTabs<string>();
        string a = "a", b = "b", c = "c";
        tabs.Open(a); tabs.Open(b); tabs.Open(c);
        return (tabs, a, b, c);
    }

    [Fact]
    public void OpenCycleAndCloseFollowTheTabs()
    {
        var (tabs, a, b, c) = Three();
        Assert.Same(c, tabs.Active);
        // Cycle wraps, from c forward to a and back to b, yet returns the neighbour without
        // activating it, so c stays active.
        Assert.Same(a, tabs.Cycle(1));
        Assert.Same(b, tabs.Cycle(-1));
        Assert.Same(c, tabs.Active);
        // A callback returning false vetoes the close and leaves the list as it was.
        Assert.False(tabs.Close(b, _ => false));
        Assert.Equal([a, b, c], tabs.Items);
        Assert.True(tabs.Close(b, _ => true));
        Assert.Equal([a, c], tabs.Items);
        Assert.Same(c, tabs.Active);
    }

    /// <summary>
    /// Closing index 0 or 1 activates the tab that slides into that slot; closing the last one, c,
    /// falls back to b, the new last tab.
    /// </summary>
    [Theory]
    [InlineData(0, "b")]
    [InlineData(1, "c")]
    [InlineData(2, "b")]
    public void ClosingTheActiveTabActivatesTheOneTakingItsPlace(int closed, string expected)
    {
        var (tabs, _, _, _) = Three();
        var item = tabs.Activate(tabs.Items[closed]);
        tabs.Close(item, _ => true);
        Assert.Equal(expected, tabs.Active);
    }

    [Fact]
    public void ClosingTheLastTabLeavesNoneActive()
    {
        var tabs = new DocumentTabs<string>();
        var only = tabs.Open("only");
        Assert.Same(only, tabs.Cycle(1));
        Assert.True(tabs.Close(only, _ => true));
        Assert.Null(tabs.Active);
        Assert.Null(tabs.Cycle(1));
    }

    [Fact]
    public void CloseAllStopsAtTheFirstRefusal()
    {
        var (tabs, a, b, c) = Three();
        var asked = new List<string>();
        // The callback activates each tab before answering; a is closed, b refuses, and c is never
        // asked.
        Assert.False(tabs.CloseAll(d => { asked.Add(d); tabs.Activate(d); return d != b; }));
        Assert.Equal([a, b], asked);
        Assert.Equal([b, c], tabs.Items);
        Assert.True(tabs.CloseAll(_ => true));
        Assert.Empty(tabs.Items);
        Assert.Null(tabs.Active);
    }

    [Fact]
    public void ATabThatIsNotOpenIsRefused()
    {
        var (tabs, _, _, _) = Three();
        // new string gives a distinct instance equal in value to an open tab, so a value match
        // alone does not find the tab.
        Assert.Throws<ArgumentException>(() => tabs.Activate(new string('a', 1)));
        Assert.Throws<ArgumentException>(() => tabs.Close(new string('b', 1), _ => true));
    }
}
