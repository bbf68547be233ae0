/*
 * Checks how preferences written through the Hub reach the core options and module flags, and that
 * they survive a repeat Initialize on the same registry root. The menu test builds an
 * OleMenuCommandService with no services behind it, invokes the enable/disable command and reads
 * the other commands' states. Other tests cover the first-start keybindings flag, the trial gate
 * on enabling, and extension detection from package keys.
 */
using System;
using System.ComponentModel.Design;
using System.Globalization;
using Microsoft.VisualStudio.Shell;
using Microsoft.Win32;
using nglib;
using VSHub;
using Xunit;

public class PreferencesTests
{
    /// <summary>
    /// A command service with no shell behind it, enough to hold and invoke the menu commands.
    /// </summary>
    sealed class NoServices : IServiceProvider
    {
        /// <summary>
        /// Every service request gets null, so the menu runs without a shell.
        /// </summary>
        public object GetService(Type serviceType) { return null; }
    }

    [Fact]
    public void FirstStartSetsThePendingKeybindingsFlag()
    {
        TestEnvironment.FirstStart();
        Assert.True(Hub.Get().GetPendingSetKeybindings());

        Hub.Get().SetPendingSetKeybindings(false);
        // Initialize on the same root without deleting it is not a first start, so the cleared
        // flag stays cleared.
        Hub.Get().Initialize(Registry.CurrentUser.CreateSubKey(TestEnvironment.ms_strAppRoot));
        Assert.False(Hub.Get().GetPendingSetKeybindings());
    }

    [Fact]
    public void EnableDisableCommandFlipsThePreferenceAndTheMenuMarks()
    {
        TestEnvironment.FirstStart();
        TestEnvironment.RunLicenceSteps();
        Hub.Get().WritePreference(Preference.PreferenceArea_EnablePlugin, true);
        OleMenuCommandService qService = new OleMenuCommandService(new NoServices());
        ViEmuMenu.CreateMenu(qService);
        // Commands are looked up in the service the menu holds after CreateMenu.
        qService = ViEmuMenu.GetMenuCommandService();
        MenuCommand qToggle = qService.FindCommand(new CommandID(ViEmuGuids.guidViEmuTenCmdSet, 2002));
        MenuCommand qKeybindings = qService.FindCommand(new CommandID(ViEmuGuids.guidViEmuTenCmdSet, 2001));
        MenuCommand qKeypress = qService.FindCommand(new CommandID(ViEmuGuids.guidViEmuTenCmdSet, 3001));

        // One invoke switches the plugin off. The preference, active state and UI hook all go
        // false, the toggle loses its check, the keybindings command is disabled and the keypress
        // command drops its supported bit.
        qToggle.Invoke();
        Assert.False(Hub.Get().GetPreference(Preference.PreferenceArea_EnablePlugin));
        Assert.False(Hub.Get().IsViEmuActive());
        Assert.False(Module1.g_EnableUIHook);
        Assert.False(qToggle.Checked);
        Assert.False(qKeybindings.Enabled);
        // OleStatus is a bit mask, so only the supported bit is tested.
        Assert.Equal(0, qKeypress.OleStatus & (int)Microsoft.VisualStudio.OLE.Interop.OLECMDF.OLECMDF_SUPPORTED);

        // A second invoke restores each of those, which shows the command flips state rather than
        // setting one way.
        qToggle.Invoke();
        Assert.True(Hub.Get().IsViEmuActive());
        Assert.True(Module1.g_EnableUIHook);
        Assert.True(qToggle.Checked);
        Assert.True(qKeybindings.Enabled);
        Assert.NotEqual(0, qKeypress.OleStatus & (int)Microsoft.VisualStudio.OLE.Interop.OLECMDF.OLECMDF_SUPPORTED);
    }

    [Fact]
    public void EnablingDoesNotPassAnEndedTrial()
    {
        TestEnvironment.FirstStart();
        string strThirtyDaysAgo = DateTime.Today.AddDays(-30).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        Registry.CurrentUser.CreateSubKey(@"Software\ViEmu").SetValue("FirstRun", strThirtyDaysAgo);
        TestEnvironment.RunLicenceSteps();
        // The enable preference is written after a trial that began thirty days ago, and the core
        // must stay inactive with the hook off.
        Hub.Get().WritePreference(Preference.PreferenceArea_EnablePlugin, true);
        Assert.False(Hub.Get().IsViEmuActive());
        Assert.False(Module1.g_EnableUIHook);
    }

    [Fact]
    public void WrittenPreferencesReachTheirReaders()
    {
        TestEnvironment.FirstStart();
        ViOptions qOptions = Module1.avu(Hub.Get().GetViCore());
        // Each preference is set true and then false, which shows every reader follows the written
        // value rather than keeping a default.
        foreach (bool bValue in new[] { true, false })
        {
            Hub.Get().WritePreference(Preference.PreferenceArea_HLSearch, bValue);
            Hub.Get().WritePreference(Preference.PreferenceArea_IgnoreCase, bValue);
            Hub.Get().WritePreference(Preference.PreferenceArea_SmartCase, bValue);
            Hub.Get().WritePreference(Preference.PreferenceArea_IncSearch, bValue);
            Hub.Get().WritePreference(Preference.PreferenceArea_UseVSSelection, bValue);
            Hub.Get().WritePreference(Preference.PreferenceArea_TextMarkers, bValue);

            Assert.Equal(bValue, Module1.avv(qOptions, ViOption.ViHighlightSearch));
            Assert.Equal(bValue, Module1.avv(qOptions, ViOption.ViIgnoreCase));
            Assert.Equal(bValue, Module1.avv(qOptions, ViOption.ViSmartCase));
            Assert.Equal(bValue, Module1.avv(qOptions, ViOption.ViIncSearch));
            Assert.Equal(bValue, ViEmuModule.UseWPFSel);
            Assert.Equal(bValue, ViEmuModule.UseSelectionTaggers);
            Assert.Equal(bValue, Module1.aaf);
        }

        // Kept across a restart, and applied at start.
        Hub.Get().WritePreference(Preference.PreferenceArea_HLSearch, true);
        // Initialize runs again on the same root, and the stored HLSearch value must reappear in
        // the core options.
        Hub.Get().Initialize(Registry.CurrentUser.CreateSubKey(TestEnvironment.ms_strAppRoot));
        Assert.True(Module1.avv(Module1.avu(Hub.Get().GetViCore()), ViOption.ViHighlightSearch));
    }

    [Fact]
    public void ExtensionsAreFoundByTheirPackagesProductName()
    {
        TestEnvironment.FirstStart();
        using (RegistryKey qPackages = Registry.CurrentUser.CreateSubKey(TestEnvironment.ms_strAppRoot + @"\Packages"))
        {
            qPackages.CreateSubKey("{0001}").SetValue("ProductName", "Visual Assist X");
            // This value name is lower case, and the test expects it not to count. "Something
            // Else" matches neither check.
            qPackages.CreateSubKey("{0002}").SetValue("productname", "ReSharper");
            qPackages.CreateSubKey("{0003}").SetValue("ProductName", "Something Else");
        }
        ExtensionCompatibilitySystem qSystem = new ExtensionCompatibilitySystem();
        qSystem.Initialize();
        Assert.True(qSystem.IsVisualAssistPresent());
        Assert.False(qSystem.IsResharperPresent());

        Registry.CurrentUser.CreateSubKey(TestEnvironment.ms_strAppRoot + @"\Packages\{0004}").SetValue("ProductName", "ReSharper");
        // A new instance is initialised to see the package key added after the first one.
        qSystem = new ExtensionCompatibilitySystem();
        qSystem.Initialize();
        Assert.True(qSystem.IsResharperPresent());
    }
}
