using System.Linq;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using nglib;
using nglib.bx.bz;
using VSHub;
using VSStandIns;
using Xunit;

public class HighlightTests
{
    public HighlightTests()
    {
        // xUnit makes a new instance for every test, so each test starts on a fresh core and a
        // cleared registry.
        TestEnvironment.FirstStart();
    }


    /// <summary>
    /// A native search for the pattern, as the engine hands it over.
    /// </summary>
    static unsafe search_t* MakeSearch(string _strPattern, byte _bMatchCase)
    {
        search_t* pSearch = Module1.ajj((search_t*)Module1.@new(16u));
        fixed (char* pText = _strPattern)
        {
            gg pattern = new gg();
            pattern.m_pText = pText;
            pattern.m_iLength = _strPattern.Length;
            Module1.ays(&pSearch->m_pattern, &pattern);
        }
        // m_bMatchCase is the search's own case flag. The rescan test passes 1 to make matching
        // case-sensitive whatever the ignore-case argument says.
        pSearch->m_bMatchCase = _bMatchCase;
        return pSearch;
    }

    [Fact]
    public void ClassifierReportsEachKindOfRangeInsideTheRequestedText()
    {
        ViEmuView qView = TestEnvironment.MakeView("alpha beta\r\ngamma");
        ViEmuClassifier qClassifier = qView.Buffer.GetClassifiers()[0];
        // Positions are (line, column) with an exclusive end, so (0,6) to (1,2) covers "beta", the
        // line break and "ga".
        qClassifier.Add_VisualRange(new ViEmuRange(new ViEmuPos(0, 6), new ViEmuPos(1, 2), TextRangeType.NONE));
        qClassifier.Add_HLSearchRange(new ViEmuRange(new ViEmuPos(0, 0), new ViEmuPos(0, 5), TextRangeType.ViChar));
        // Column 9 runs past the five characters of "gamma", and the reported span stops at the
        // line end, giving "mma".
        qClassifier.Set_IncSearchRange(new ViEmuRange(new ViEmuPos(1, 2), new ViEmuPos(1, 9), TextRangeType.ViChar));
        // Spans come out grouped by kind (visual, search, incremental), not by position: "alpha"
        // at offset 0 is listed second.
        Assert.Equal(new[] { "ViEmu Visual Range:beta\r\nga", "ViEmu HLSearch:alpha", "ViEmu Incremental Search:mma" }, TestEnvironment.Classified(qView));

        ITextSnapshot qSnapshot = qView.Buffer.VsBuffer.CurrentSnapshot;
        // Offset 7 is the "e" of "beta", so this two-character request meets only the visual
        // range, clipped to "et".
        Assert.Equal(new[] { "et" }, qClassifier.GetClassificationSpans(new SnapshotSpan(qSnapshot, 7, 2)).Select(s => s.Span.GetText()));

        qClassifier.Remove_HLSearchRanges(new ViEmuRange(new ViEmuPos(0, 0), new ViEmuPos(0, 10), TextRangeType.ViChar));
        qClassifier.Clear_VisualRanges();
        qClassifier.Clear_IncSearchRange();
        Assert.Empty(TestEnvironment.Classified(qView));
    }

    [Fact]
    public void TaggersMarkTheirRangesUntilRemoved()
    {
        TextBufferStandIn qBuffer = new TextBufferStandIn("one two\r\nthree");
        ITextSnapshot qSnapshot = qBuffer.CurrentSnapshot;
        NormalizedSnapshotSpanCollection all = new NormalizedSnapshotSpanCollection(new SnapshotSpan(qSnapshot, 0, qSnapshot.Length));

        ViEmuHLSearchTagger qHLSearch = new ViEmuHLSearchTagger(qBuffer);
        qHLSearch.AddMarker(0, 4, 0, 7);
        qHLSearch.AddMarker(1, 0, 1, 3);
        Assert.Equal(new[] { "two", "thr" }, qHLSearch.GetTags(all).Select(t => t.Span.GetText()));
        qHLSearch.RemoveMarkers(new ViEmuPos(1, 0), new ViEmuPos(1, 5));
        Assert.Equal(new[] { "two" }, qHLSearch.GetTags(all).Select(t => t.Span.GetText()));
        qHLSearch.ClearMarkers();
        Assert.Empty(qHLSearch.GetTags(all));

        ViEmuSelectionTagger qSelection = new ViEmuSelectionTagger(qBuffer);
        qSelection.SetSelection(0, 0, 0, 3);
        // A second SetSelection adds to the first rather than replacing it, so both "one" and
        // "thr" are tagged.
        qSelection.SetSelection(1, 0, 1, 3);
        Assert.Equal(new[] { "one", "thr" }, qSelection.GetTags(all).Select(t => t.Span.GetText()));
        qSelection.ClearSelection();
        Assert.Empty(qSelection.GetTags(all));
    }

    [Fact]
    public unsafe void RescanHighlightsEveryMatchOfTheLinesWithTheCaseRules()
    {
        Hub.Get().WritePreference(VSHub.Preference.PreferenceArea_TextMarkers, false);
        ViEmuView qView = TestEnvironment.MakeView("Foo foo\r\nbar FOO\r\nfoo");
        search_t* pSearch = MakeSearch("foo", 0);
        // The two flags are ignore case and smart case, as the comments below use them.
        qView.Search.HighlightSearch(pSearch, true, false);
        qView.Search.LowLevelRescanHLS(new ViEmuPos(0, 0), new ViEmuPos(1, 7));
        Assert.Equal(new[] { "Foo", "foo", "FOO" }, TestEnvironment.Classified(qView).Select(s => s.Split(':')[1]));

        // Smart case: a capital in the pattern matches case.
        search_t* pCapital = MakeSearch("FOO", 0);
        qView.Search.HighlightSearch(pCapital, true, true);
        qView.Search.LowLevelRescanHLS(new ViEmuPos(0, 0), new ViEmuPos(2, 3));
        Assert.Equal(new[] { "FOO" }, TestEnvironment.Classified(qView).Select(s => s.Split(':')[1]));

        // The search's own match-case flag wins over ignore case.
        search_t* pMatchCase = MakeSearch("foo", 1);
        qView.Search.HighlightSearch(pMatchCase, true, false);
        qView.Search.LowLevelRescanHLS(new ViEmuPos(1, 0), new ViEmuPos(2, 3));
        Assert.Equal(new[] { "foo" }, TestEnvironment.Classified(qView).Select(s => s.Split(':')[1]));
    }
}
