using System.Linq;
using VSHub;
using VSStandIns;
using Xunit;

public class KeyBindingsTests
{
    /// <summary>
    /// Each binding is returned as a "scope::keys" string.
    /// </summary>
    static string[] Bindings(DTEStandIn _qDTE, string _strCommand)
    {
        return ((object[])_qDTE.Commands.Item(_strCommand, 0).Bindings).Cast<string>().ToArray();
    }

    [Fact]
    public void ScanFindsOnlyTextEditorCtrlClashesOfOtherCommands()
    {
        CommandsStandIn qCommands = new CommandsStandIn("Global", "Text Editor");
        qCommands.AddCommand("Edit.Replace", "Text Editor::Ctrl+R, Ctrl+R", "Global::Ctrl+H");
        qCommands.AddCommand("Edit.Find", "Global::Ctrl+F");
        qCommands.AddCommand("Edit.Bookmark", "Text Editor::Ctrl+Bx");
        qCommands.AddCommand("Edit.German", "Text Editor::Strg+D");
        qCommands.AddCommand("viemu.KeypressCtrlB", "Text Editor::Ctrl+B");
        DTEStandIn qDTE = new DTEStandIn(qCommands);

        KeySet qKeySet = new KeySet();
        // Only Text Editor bindings of Ctrl plus one of the letters count. Edit.Find is Global,
        // "Ctrl+Bx" is not a single letter, "Strg+D" counts as Ctrl+D, and commands under the
        // "viemu" prefix are skipped.
        Assert.True(KeyBindingsUtils.ScanCurrentClashingKeyBindings(qDTE, qKeySet, "viemu", "RFBD"));

        string strFound = "";
        qKeySet.GetAsString(ref strFound);
        // A clashing command is saved with every binding it has, joined by "||". Commands are
        // separated by CRLF.
        Assert.Equal("Edit.Replace=Text Editor::Ctrl+R, Ctrl+R||Global::Ctrl+H\r\nEdit.German=Text Editor::Strg+D", strFound);
    }

    [Fact]
    public void RemovedBindingsComeBackFromTheirString()
    {
        CommandsStandIn qCommands = new CommandsStandIn("Global", "Text Editor");
        qCommands.AddCommand("Edit.Replace", "Text Editor::Ctrl+R", "Global::Ctrl+H");
        DTEStandIn qDTE = new DTEStandIn(qCommands);
        KeySet qKeySet = new KeySet();
        KeyBindingsUtils.ScanCurrentClashingKeyBindings(qDTE, qKeySet, "viemu", "R");
        string strSaved = "";
        qKeySet.GetAsString(ref strSaved);

        KeyBindingsUtils.RemoveKeySet(qDTE, qKeySet);
        // Removal strips the Global binding too, because the saved entry holds all of the
        // command's bindings.
        Assert.Empty(Bindings(qDTE, "Edit.Replace"));

        Assert.True(KeyBindingsUtils.AddKeySet(qDTE, new KeySet(strSaved)));
        Assert.Equal(new[] { "Text Editor::Ctrl+R", "Global::Ctrl+H" }, Bindings(qDTE, "Edit.Replace"));
    }

    [Fact]
    public void ViemuBindingsTakeTheEditorScopeOfDeleteBackwardsWhereTextEditorIsUnknown()
    {
        TestEnvironment.FirstStart();
        CommandsStandIn qCommands = new CommandsStandIn("Global", "Texteditor");
        qCommands.AddCommand("Edit.DeleteBackwards", "Texteditor::Bkspce");
        foreach (char c in "BCDEFINOPQRTUVWY")
        {
            qCommands.AddCommand("viemu.KeypressCtrl" + c);
        }
        qCommands.AddCommand("viemu.KeypressCtrlLeftSquareBracket");
        qCommands.AddCommand("viemu.KeypressCtrlRightSquareBracket");
        DTEStandIn qDTE = new DTEStandIn(qCommands);

        KeySet qKeySet = new KeySet();
        KeyBindingsUtils.AddViemuBindings(qKeySet, "viemu");
        // Sixteen letters plus the two bracket commands give 18 entries.
        Assert.Equal(18u, qKeySet.GetCount());
        // No "Text Editor" scope exists here, so the scope comes from the Edit.DeleteBackwards
        // binding, "Texteditor".
        Assert.True(KeyBindingsUtils.AddKeySet(qDTE, qKeySet));

        Assert.Equal(new[] { "Texteditor::Ctrl+B" }, Bindings(qDTE, "viemu.KeypressCtrlB"));
        Assert.Equal(new[] { "Texteditor::Ctrl+[" }, Bindings(qDTE, "viemu.KeypressCtrlLeftSquareBracket"));
    }

    [Fact]
    public void AddFailsWhenDeleteBackwardsHasNoScopeToOffer()
    {
        CommandsStandIn qCommands = new CommandsStandIn("Global");
        qCommands.AddCommand("Edit.DeleteBackwards");
        qCommands.AddCommand("Edit.Replace");
        DTEStandIn qDTE = new DTEStandIn(qCommands);
        // With Edit.DeleteBackwards unbound there is no scope to take, so the add fails and binds
        // nothing.
        Assert.False(KeyBindingsUtils.AddKeySet(qDTE, new KeySet("Edit.Replace=Text Editor::Ctrl+R")));
        Assert.Empty(Bindings(qDTE, "Edit.Replace"));
    }
}
