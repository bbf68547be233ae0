/*
 * Checks the buffer operations of a view built from plain text: inserting past a line end,
 * deleting a backwards range, joining, unindenting, and rounding indents to the next stop. Each
 * test makes its own view through TestEnvironment and compares the whole text or a returned count.
 * The remaining tests check how the indent string and newline follow the editor options, how
 * positions beyond the text map onto snapshot offsets, and how block columns count tabs.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using VSHub;
using VSStandIns;
using Xunit;

public class BufferOpsTests
{
    public BufferOpsTests()
    {
        // Runs ahead of every test, since xUnit makes a new instance of the class for each one.
        TestEnvironment.FirstStart();
    }

    [Fact]
    public void InsertingPastTheLineEndPadsToTheVirtualColumn()
    {
        ViEmuView qView = TestEnvironment.MakeView("ab\r\ncd");
        qView.BufferOps.InsertChar(new ViEmuPos(0, 5), 'x');
        Assert.Equal("ab   x\r\ncd", TestEnvironment.Text(qView));
    }

    [Fact]
    public void ARangeGivenBackwardsIsDeletedForwards()
    {
        ViEmuView qView = TestEnvironment.MakeView("one\r\ntwo\r\nthree");
        // Once ordered, the range runs from (0,1) to (2,2), so only "o" before it and "ree" after
        // it remain.
        qView.BufferOps.DeleteCharRange(new ViEmuPos(2, 2), new ViEmuPos(0, 1));
        Assert.Equal("oree", TestEnvironment.Text(qView));
    }

    [Fact]
    public void JoinWithSpaceDropsBlanksAndJoinWithoutKeepsThem()
    {
        ViEmuView qView = TestEnvironment.MakeView("a\r\n \t b\r\n\t c");
        // Joining with a space drops the next line's leading " \t " and puts one space in its
        // place.
        qView.BufferOps.JoinLines(0);
        Assert.Equal("a b\r\n\t c", TestEnvironment.Text(qView));
        // Without the space, the next line's leading tab and space are kept as they are.
        qView.BufferOps.JoinLines(0, false);
        Assert.Equal("a b\t c", TestEnvironment.Text(qView));
        // Only one line remains, so joining leaves the text unchanged.
        qView.BufferOps.JoinLines(0);
        Assert.Equal("a b\t c", TestEnvironment.Text(qView));
    }

    [Fact]
    public void UnindentCountsTabsAsTabSizeColumns()
    {
        EditorOptionsStandIn qOptions = new EditorOptionsStandIn();
        qOptions.SetOptionValue(DefaultOptions.TabSizeOptionId, 2);
        ViEmuView qView = TestEnvironment.MakeView("\t\t x\r\n\tx\r\n  ", qOptions);
        // With tab size 2, the two tabs cover the four columns of one indent step (a fresh option
        // set gives a four-space indent string below), so both go and the space stays.
        Assert.Equal(2u, qView.BufferOps.Unindent(0));
        Assert.Equal(" x\r\n\tx\r\n  ", TestEnvironment.Text(qView));

        // A tab wider than what is still needed is deleted and ends the unindent.
        qOptions.SetOptionValue(DefaultOptions.TabSizeOptionId, 8);
        Assert.Equal(1u, qView.BufferOps.Unindent(1));
        Assert.Equal(" x\r\nx\r\n  ", TestEnvironment.Text(qView));

        // A line left empty counts the columns still needed.
        Assert.Equal(4u, qView.BufferOps.Unindent(2));
        Assert.Equal(" x\r\nx\r\n", TestEnvironment.Text(qView));
    }

    [Fact]
    public void IndentRoundingGoesToTheNextIndentStop()
    {
        ViEmuView qView = TestEnvironment.MakeView("      x\r\n      y\r\n        z");
        // Indent steps are four columns here: six spaces round up to 8 (2 added), 6 round down to
        // 4 (2 removed), and 8 go down to 4 (4 removed).
        Assert.Equal(2u, qView.BufferOps.IndentRound(0));
        Assert.Equal(2u, qView.BufferOps.UnindentRound(1));
        Assert.Equal(4u, qView.BufferOps.UnindentRound(2));
        Assert.Equal("        x\r\n    y\r\n    z", TestEnvironment.Text(qView));
    }

    [Fact]
    public void IndentStringFollowsTheEditorOptions()
    {
        EditorOptionsStandIn qOptions = new EditorOptionsStandIn();
        VSEdPrefs qPrefs = new VSEdPrefs();
        qPrefs.Initialize(qOptions);
        // A fresh option set gives four spaces.
        Assert.Equal("    ", qPrefs.GetIndentString());

        qOptions.SetOptionValue(DefaultOptions.ConvertTabsToSpacesOptionId, false);
        qOptions.SetOptionValue(DefaultOptions.IndentSizeOptionId, 6);
        // With tabs kept and the default tab size of 4, a six-column indent is one tab and two
        // spaces.
        Assert.Equal("\t  ", qPrefs.GetIndentString());
        Assert.Equal(6, qPrefs.GetIndentSize());

        qOptions.SetOptionValue(DefaultOptions.NewLineCharacterOptionId, "\n");
        Assert.Equal("\n", qPrefs.GetNewLineCharacter());
    }

    [Fact]
    public void PositionsPastTheTextFallBackOrClamp()
    {
        ITextSnapshot qSnapshot = new TextBufferStandIn("ab\r\ncd").CurrentSnapshot;
        Assert.Equal(0, Conversions.VirtualSnapshotPointFromPos(qSnapshot, 7, 1).Position.Position);
        Assert.Equal(6, Conversions.VirtualSnapshotPointFromPos(qSnapshot, 1, 9).Position.Position);
        VirtualSnapshotPoint virt = Conversions.VirtualSnapshotPointFromPos(qSnapshot, 0, 3);
        Assert.Equal(2, virt.Position.Position);
        Assert.Equal(1, virt.VirtualSpaces);
        Assert.Equal(new ViEmuPos(1, 2), Conversions.ViEmuPosFromSnapshotPoint(new SnapshotPoint(qSnapshot, 6)));
    }

    [Fact]
    public void BlockColumnsCountTabsToTheNextStopAndPadShortLines()
    {
        ViEmuView qView = TestEnvironment.MakeView("a\tbc\r\nxy");
        // With tab size 4, 'a' is at column 0, the tab runs to column 4 and 'b' is at 4, so 'c' at
        // index 3 is at graphical column 5.
        Assert.Equal(5, ViEmuModule.GetWPFLineGraphicalColumn(qView, new ViEmuPos(0, 3)));
        // A column of uint.MaxValue comes back as 6, the display width of "a\tbc".
        Assert.Equal(new ViEmuPos(0, 6), ViEmuModule.GetWPFCorrectedBlockPos(qView, new ViEmuPos(0, uint.MaxValue)));
        // Graphical column 3 lies inside the tab spanning columns 1 to 3 and maps to the tab's
        // index 1; on "xy" column 5 comes back unchanged.
        Assert.Equal(new ViEmuPos(0, 1), ViEmuModule.GetPaddedPos(qView, new ViEmuPos(0, 3)));
        Assert.Equal(new ViEmuPos(1, 5), ViEmuModule.GetPaddedPos(qView, new ViEmuPos(1, 5)));
    }
}
