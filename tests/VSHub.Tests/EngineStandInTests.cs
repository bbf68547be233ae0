/*
 * Feeds keys one at a time to the engine held by Hub and checks the buffer text, the mode it
 * reports, and what the view's classifiers show for visual ranges and incremental search. Each
 * test starts from a fresh view. Each key acts on the cursor the keys before it left, so the
 * traces below follow that cursor.
 */
using System.Linq;
using Microsoft.VisualStudio.Text;
using nglib;
using VSHub;
using Xunit;

public class EngineStandInTests
{
    public EngineStandInTests()
    {
        TestEnvironment.FirstStart();
        // Without a WPF view, visual mode shows through the classifiers.
        Hub.Get().WritePreference(Preference.PreferenceArea_UseVSSelection, false);
        Hub.Get().WritePreference(Preference.PreferenceArea_TextMarkers, false);
    }

    static void Type(ViEmuView _qView, string _strKeys)
    {
        // Escape is written as '\x1b' and Enter as '\r'; any other char is a plain key, and the
        // engine must take every key or the test fails.
        foreach (char c in _strKeys)
        {
            key_dotnet key = (c == '\x1b') ? new key_dotnet(ViSpecialKey.Escape, false, false)
                : (c == '\r') ? new key_dotnet(ViSpecialKey.Enter, false, false)
                : new key_dotnet(c, false);
            Assert.True(Hub.Get().GetViCore().ProcessKey(_qView, key));
        }
    }

    static void Ctrl(ViEmuView _qView, char _c)
    {
        // Unlike Type, the result is not checked.
        Hub.Get().GetViCore().ProcessKey(_qView, new key_dotnet(_c, true));
    }

    [Fact]
    public void CommandKeysEditTheBuffer()
    {
        ViEmuView qView = TestEnvironment.MakeView("abcd\r\n  efg\r\nhi");
        // l moves to column 1 and x deletes 'b'; r then replaces the 'c' that is now under the
        // cursor.
        Type(qView, "lx");
        Assert.Equal("acd\r\n  efg\r\nhi", TestEnvironment.Text(qView));
        Type(qView, "rZ");
        Assert.Equal("aZd\r\n  efg\r\nhi", TestEnvironment.Text(qView));
        Type(qView, "J");
        Assert.Equal("aZd efg\r\nhi", TestEnvironment.Text(qView));
        Type(qView, "j>");
        Assert.Equal("aZd efg\r\n    hi", TestEnvironment.Text(qView));
        Type(qView, "<k");
        Assert.Equal("aZd efg\r\nhi", TestEnvironment.Text(qView));
        Assert.Equal(ViMode.Command, Hub.Get().GetViMode());
    }

    [Fact]
    public void InsertModeTypesAndIndentsUntilEscape()
    {
        ViEmuView qView = TestEnvironment.MakeView("ab");
        // i enters insert mode at column 1, so "xy" goes in before 'b' and leaves the cursor at
        // column 3.
        Type(qView, "lixy");
        Assert.Equal(ViMode.NGVIEMU_TEXT_INPUT, Hub.Get().GetViMode());
        // Ctrl+T adds four spaces and moves the cursor to column 7; the Ctrl+D below removes them
        // and moves the cursor back to 3.
        Ctrl(qView, 't');
        Assert.Equal("    axyb", TestEnvironment.Text(qView));
        Ctrl(qView, 'd');
        // z goes in at column 3, giving "axyzb"; Escape steps back onto 'z', which x deletes.
        Type(qView, "z\x1bx");
        Assert.Equal("axyb", TestEnvironment.Text(qView));
        Assert.Equal(ViMode.Command, Hub.Get().GetViMode());
    }

    [Fact]
    public void VisualModesSelectAndActOnTheSelection()
    {
        ViEmuView qView = TestEnvironment.MakeView("abcdef\r\nghijkl\r\nmnopqr");
        Type(qView, "lvll");
        Assert.Equal(ViMode.SELECT, Hub.Get().GetViMode());
        // The anchor is at column 1 and the cursor at 3; the range includes the character under
        // the cursor, so it is "bcd".
        Assert.Equal(new[] { "bcd" }, Visual(qView));
        Type(qView, "x");
        Assert.Equal("aef\r\nghijkl\r\nmnopqr", TestEnvironment.Text(qView));
        Assert.Equal(ViMode.Command, Hub.Get().GetViMode());

        Type(qView, "vj>");
        Assert.Equal("    aef\r\n    ghijkl\r\nmnopqr", TestEnvironment.Text(qView));

        Type(qView, "j");
        Ctrl(qView, 'v');
        Type(qView, "jl");
        Assert.Equal(new[] { "gh", "qr" }, Visual(qView));
        Type(qView, "x");
        Assert.Equal("    aef\r\n    ijkl\r\nmnop", TestEnvironment.Text(qView));
    }

    [Fact]
    public void SearchLineFindsTheNextMatch()
    {
        Hub.Get().WritePreference(Preference.PreferenceArea_IncSearch, true);
        Hub.Get().WritePreference(Preference.PreferenceArea_IgnoreCase, true);
        ViEmuView qView = TestEnvironment.MakeView("one two\r\nTwo three");
        // The search starts one past offset 0, so "tw" matches in "two".
        Type(qView, "/tw");
        Assert.Equal(ViMode.EDIT, Hub.Get().GetViMode());
        Assert.Equal(new[] { "ViEmu Incremental Search:tw" }, TestEnvironment.Classified(qView));
        Type(qView, "o\rx");
        // Enter moves the cursor to "two" at offset 4, and x deletes its 't'.
        Assert.Equal("one wo\r\nTwo three", TestEnvironment.Text(qView));
        Assert.Empty(TestEnvironment.Classified(qView));

        // The next match, past the cursor and ignoring case; Escape leaves the cursor in place.
        Type(qView, "/wo\rx/three\x1bx");
        // The search from offset 4 begins at offset 5, so "wo" matches in "Two" and x deletes its
        // 'w'; Escape then returns to that spot and x deletes the 'o'.
        Assert.Equal("one wo\r\nT three", TestEnvironment.Text(qView));

        // A space joins the pattern.
        Type(qView, "/e w");
        // In command mode a space moves right instead; here "e w" matches at offset 2, inside "one
        // wo".
        Assert.Equal(new[] { "ViEmu Incremental Search:e w" }, TestEnvironment.Classified(qView));
    }


    static string[] Visual(ViEmuView _qView)
    {
        // Keeps only the visual-range entries and strips their 19-character "ViEmu Visual Range:"
        // prefix, leaving the selected text.
        return TestEnvironment.Classified(_qView).Where(s => s.StartsWith("ViEmu Visual Range:")).Select(s => s.Substring(19)).ToArray();
    }
}
