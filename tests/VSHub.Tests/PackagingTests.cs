/*
 * Cross-checks the command table shipped in the packaging folder against the GUID and ids the code
 * uses, and checks that the documentation page is installed. Table entries are matched to code by
 * IDSymbol name, by Button id attribute and by canonical name.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using InterceptVSLib;
using VSHub;
using Xunit;

public class PackagingTests
{
    static readonly XNamespace ms_ns = "http://schemas.microsoft.com/VisualStudio/2005-10-18/CommandTable";

    static XDocument CommandTable()
    {
        DirectoryInfo qDir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        // Walks up parent folders so the file is found at whatever depth the tests run from.
        while (!File.Exists(Path.Combine(qDir.FullName, "packaging", "ViEmu.vsct")))
        {
            qDir = qDir.Parent;
        }
        return XDocument.Load(Path.Combine(qDir.FullName, "packaging", "ViEmu.vsct"));
    }

    [Fact]
    public void CommandTableHoldsTheMenuAndKeypressCommandsUnderTheirIds()
    {
        TestEnvironment.FirstStart();
        XDocument qTable = CommandTable();
        XElement qCmdSet = qTable.Descendants(ms_ns + "GuidSymbol").Single(g => (string)g.Attribute("name") == "guidViEmuCmdSet");
        Assert.Equal(ViEmuGuids.guidViEmuTenCmdSet, new Guid((string)qCmdSet.Attribute("value")));
        // Values go through Convert.ToInt32(string), so each symbol must hold decimal text. Single
        // throws if a name is missing or repeated.
        Func<string, int> id = name => Convert.ToInt32((string)qCmdSet.Elements(ms_ns + "IDSymbol").Single(s => (string)s.Attribute("name") == name).Attribute("value"));
        // ToDictionary throws on a repeated id, so every Button id must be unique.
        var buttons = qTable.Descendants(ms_ns + "Button").ToDictionary(b => (string)b.Attribute("id"));

        int[] aMenuIds = { PkgCmdIDList.cmdidSetKeybindings, PkgCmdIDList.cmdidEnableDisable, PkgCmdIDList.cmdidViEmuSettings,
            PkgCmdIDList.cmdidViEmuSupport, PkgCmdIDList.cmdidViEmuPurchase, PkgCmdIDList.cmdidViEmuDoc, PkgCmdIDList.cmdidViEmuWebsite,
            PkgCmdIDList.cmdidViEmuCustomerArea, PkgCmdIDList.cmdidViEmuOpenInstallDir, PkgCmdIDList.cmdidViEmuEnterLicense };
        string[] astrMenuNames = { "cmdidSetKeybindings", "cmdidEnableDisable", "cmdidViEmuSettings", "cmdidViEmuSupport", "cmdidViEmuPurchase",
            "cmdidViEmuDoc", "cmdidViEmuWebsite", "cmdidViEmuCustomerArea", "cmdidViEmuOpenInstallDir", "cmdidViEmuEnterLicense" };
        for (int ix = 0; ix < aMenuIds.Length; ++ix)
        {
            Assert.Equal(aMenuIds[ix], id(astrMenuNames[ix]));
            Assert.True(buttons.ContainsKey(astrMenuNames[ix]));
        }

        KeySet qKeySet = new KeySet();
        KeyBindingsUtils.AddViemuBindings(qKeySet, ViEmuMenu.GetViEmuCmdsPrefix());
        for (uint ix = 0; ix < qKeySet.GetCount(); ++ix)
        {
            string strName = qKeySet.GetItem(ix).GetCommandName();
            // Each keypress command needs exactly one Button whose canonical name equals its
            // command name.
            XElement qButton = buttons.Values.Single(b => (string)b.Descendants(ms_ns + "CanonicalName").SingleOrDefault() == strName);
            int iId = id((string)qButton.Attribute("id"));
            // Ids run on from ms_iFirstCommandId in the order AddViemuBindings adds them. For
            // example, the third entry must have ms_iFirstCommandId + 2.
            Assert.Equal(KeypressCommands.ms_iFirstCommandId + (int)ix, iId);
            // Enumerable.Range(2001, 22) covers 2001 through 2022, and no keypress id may fall
            // there.
            Assert.DoesNotContain(iId, Enumerable.Range(2001, 22));
        }
    }

    [Fact]
    public void DocumentationPageShipsWhereViEmuDocOpensIt()
    {
        TestEnvironment.FirstStart();
        string strPage = File.ReadAllText(Path.Combine(Hub.Get().GetInstallationFolder(), "Doc", "ViEmuDoc.html"));
        Assert.Contains("Set keybindings", strPage);
    }
}
