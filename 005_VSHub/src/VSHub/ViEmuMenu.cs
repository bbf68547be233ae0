/*
 * Registers the plugin's menu commands with Visual Studio's OleMenuCommandService and carries out
 * each command: rebinding keys, toggling activation, showing the settings and license dialogs, and
 * opening web pages, the documentation or the install folder. CreateMenu runs once and keeps the
 * service in a static field. UpdateMenuCommandsState later uses that field to find commands 2001
 * and 2002 again and match their Enabled and Checked state to the Hub's active flag. Each public
 * action catches every exception and passes it to ExceptionHandling.HandleException, so nothing
 * propagates to the menu. The private On* handlers only forward to these public methods, which can
 * also be called directly.
 */
using System;
using System.Diagnostics;
using System.Windows;    // MessageBox
using System.Windows.Forms;    // Cursor

using System.Dynamic;
using System.ComponentModel.Design;

using Microsoft.Win32;
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Utilities;

using InterceptVSLib;
using VTUIHelper;

using Microsoft.VisualStudio.Shell.Settings;
using Microsoft.VisualStudio.OLE;
using Microsoft.VisualStudio.TextManager;
using NGBridge;

namespace VSHub
{
    /// <summary>
    /// This class sets and unsets ViEmu menu commands.
    /// </summary>
    public class ViEmuMenu
    {
        /// <summary>
        /// Set added menu commands for core ViEmu. This will be called when the ViEmu package is actually loaded
        /// </summary>
        public static void CreateMenu(Microsoft.VisualStudio.Shell.OleMenuCommandService _qMenuSrvc)
        {
            // Makes registration happen only once: a second call or a null service returns before
            // any command is added.
            if (ms_menuCreated == true || _qMenuSrvc == null)
                return;

            ms_qMenuSrvc = _qMenuSrvc;

            if (ms_qMenuSrvc == null)
                return;

            Hub.Get(); // ensure that the Hub has been initialized
            // Read once here to set the initial state of commands 2001 and 2002; later changes
            // reach the menu only through UpdateMenuCommandsState.
            bool v_bViEmuEnabled = Hub.Get().IsViEmuActive();

            // 
            // volatile and ViEmu disabled
            //
            OleMenuCommand menu_ViEmuKeybindings = new OleMenuCommand(new EventHandler(OnSetViEmuKeybindings), new CommandID(ViEmuGuids.guidViEmuTenCmdSet, 2001));
            // The key-binding command is greyed out while the plugin is inactive;
            // UpdateMenuCommandsState finds it again by the same set GUID and ID 2001, so the two
            // must stay in step.
            menu_ViEmuKeybindings.Enabled = v_bViEmuEnabled;
            ms_qMenuSrvc.AddCommand(menu_ViEmuKeybindings);

            OleMenuCommand menu_ViEmuActivation = new OleMenuCommand(new EventHandler(OnEnableDisable), new CommandID(ViEmuGuids.guidViEmuTenCmdSet, 2002));
            // The activation command shows a check mark while the plugin is active;
            // UpdateMenuCommandsState refreshes it by ID 2002.
            menu_ViEmuActivation.Checked = v_bViEmuEnabled;
            ms_qMenuSrvc.AddCommand(menu_ViEmuActivation);

            OleMenuCommand menu_ViEmuSettings = new OleMenuCommand(new EventHandler(OnViEmuSettings), new CommandID(ViEmuGuids.guidViEmuTenCmdSet, 2003));
            ms_qMenuSrvc.AddCommand(menu_ViEmuSettings);

            // 
            // persistent
            //
            OleMenuCommand menu_ViEmuSupport = new OleMenuCommand(new EventHandler(OnViEmuSupport), new CommandID(ViEmuGuids.guidViEmuTenCmdSet, 2004));
            ms_qMenuSrvc.AddCommand(menu_ViEmuSupport);

            OleMenuCommand menu_ViEmuPurchase = new OleMenuCommand(new EventHandler(OnViEmuPurchase), new CommandID(ViEmuGuids.guidViEmuTenCmdSet, 2005));
            ms_qMenuSrvc.AddCommand(menu_ViEmuPurchase);

            OleMenuCommand menu_ViEmuDoc = new OleMenuCommand(new EventHandler(OnViEmuDoc), new CommandID(ViEmuGuids.guidViEmuTenCmdSet, 2006));
            ms_qMenuSrvc.AddCommand(menu_ViEmuDoc);

            OleMenuCommand menu_ViEmuWebsite = new OleMenuCommand(new EventHandler(OnViEmuWebsite), new CommandID(ViEmuGuids.guidViEmuTenCmdSet, 2007));
            ms_qMenuSrvc.AddCommand(menu_ViEmuWebsite);

            OleMenuCommand menu_ViEmuCustomerArea = new OleMenuCommand(new EventHandler(OnViEmuCustomerArea), new CommandID(ViEmuGuids.guidViEmuTenCmdSet, 2008));
            ms_qMenuSrvc.AddCommand(menu_ViEmuCustomerArea);

            OleMenuCommand menu_ViEmuOpenInstallDir = new OleMenuCommand(new EventHandler(OnViEmuOpenInstallDir), new CommandID(ViEmuGuids.guidViEmuTenCmdSet, 2009));
            ms_qMenuSrvc.AddCommand(menu_ViEmuOpenInstallDir);

            OleMenuCommand menu_ViEmuEnterLicense = new OleMenuCommand(new EventHandler(OnViEmuEnterLicense), new CommandID(ViEmuGuids.guidViEmuTenCmdSet, 2010));
            ms_qMenuSrvc.AddCommand(menu_ViEmuEnterLicense); 

            // The keypress commands that SetViEmuKeybindings binds.
            KeypressCommands.CreateCommands(ms_qMenuSrvc);

            // Set only at the end, after every command and the keypress commands have been added.
            ms_menuCreated = true;
        }

        /// <summary>
        /// Changes the prefix that SetViEmuKeybindings passes to the scan and bind helpers; the
        /// change applies from the next call on.
        /// </summary>
        public static void SetViEmuCmdsPrefix(string _prefix)
        {
            ms_ViEmuCmdPrefix = _prefix;
        }

        public static string GetViEmuCmdsPrefix()
        {
            return ms_ViEmuCmdPrefix;
        }

        /// <summary>
        /// Can be used to unset command bindings
        /// </summary>
        public static OleMenuCommandService GetMenuCommandService()
        {
            // Returns null until CreateMenu has stored a service.
            return ms_qMenuSrvc;
        }

        /// <summary>
        /// Scans the current bindings for clashes, asks before removing any, then adds the plugin's
        /// own bindings and reports the outcome in a message box. The pending-keybindings flag is
        /// cleared on cancel and after either outcome of AddKeySet. An exception leaves the flag
        /// unchanged.
        /// </summary>
        public static void SetViEmuKeybindings()
        {
            EnvDTE.DTE v_dte = null;
            KeySet v_keyset;
            String v_strListOfKeyBindings = "";
            String v_strBuffer = "";

            try
            {
                v_dte = VSHub.Hub.Get().GetEditorServices().GetDTE();

                //
                v_keyset = new KeySet();

                KeyBindingsUtils.ScanCurrentClashingKeyBindings(v_dte, v_keyset, ms_ViEmuCmdPrefix, "RFBDUWTQEYOINP[]VC");

                // With no clashes the prompt is skipped and the method goes straight to adding the
                // bindings.
                if (v_keyset.GetCount() > 0)
                {
                    v_keyset.GetAsString(ref v_strListOfKeyBindings); // must be done BEFORE cleaning!!

                    v_strBuffer = @"The following keybindings will be removed and assigned to ViEmu.
You can restore them later using VS's ""Reset Settings"" mechanism.

";
                    v_strBuffer += v_strListOfKeyBindings;

                    // ask user if he wants to
                    MessageBoxResult messageBoxResult = System.Windows.MessageBox.Show(v_strBuffer, "ViEmu", System.Windows.MessageBoxButton.OKCancel);
                    // Cancel leaves every existing binding in place but still clears the pending
                    // flag.
                    if (messageBoxResult == MessageBoxResult.Cancel)
                    {
                        VSHub.Hub.Get().SetPendingSetKeybindings(false);
                        return;
                    }

                    KeyBindingsUtils.RemoveKeySet(v_dte, v_keyset);
                }

                // The same KeySet is emptied and then refilled, so AddKeySet gets only the
                // plugin's bindings and not the clashing ones just removed.
                v_keyset.Reset();

                KeyBindingsUtils.AddViemuBindings(v_keyset, ms_ViEmuCmdPrefix);

                // A false result shows the manual-setup message instead of the success message.
                if (KeyBindingsUtils.AddKeySet(v_dte, v_keyset) == true)
                    System.Windows.MessageBox.Show("ViEmu keybindings have been correctly set.", "ViEmu", System.Windows.MessageBoxButton.OK);
                else
                {
                    v_strBuffer = @"There was a problem while trying to set ViEmu keybindings automatically.
";
                    v_strBuffer += "Please set them manually through the Keyboard Visual Studio options dialog";
                    System.Windows.MessageBox.Show(v_strBuffer, "ViEmu", System.Windows.MessageBoxButton.OK);
                }

                // Reached after success or failure of AddKeySet, but not after a caught exception.
                VSHub.Hub.Get().SetPendingSetKeybindings(false);
            }
            catch (System.Exception e)
            {
                ExceptionHandling.HandleException(e);
            }
        }

        /// <summary>
        /// Callback when the menu item is clicked. This sets ViEmu keybindings
        /// </summary>
        private static void OnSetViEmuKeybindings(System.Object s, System.EventArgs e)
        {
            // available only if ViEmu is activated...

            SetViEmuKeybindings();
        }

        public static void EnableDisable()
        {
            try
            {
                // The active state read here decides the value written: an active plugin is
                // written as disabled, and an inactive one as enabled.
                bool v_bViEmuEnabled = Hub.Get().IsViEmuActive();
                // The written value is the opposite of the current state.
                Hub.Get().WritePreference(VSHub.Preference.PreferenceArea_EnablePlugin, !v_bViEmuEnabled);

                // Rereads the Hub's active state, so the menu shows whatever the Hub reports after
                // the write.
                UpdateMenuCommandsState();
            }
            catch (System.Exception e)
            {
                ExceptionHandling.HandleException(e);
            }
        }

        /// <summary>
        /// Callback when the menu item is clicked. This switches ViEmu activation
        /// </summary>
        private static void OnEnableDisable(System.Object s, System.EventArgs e)
        {
            EnableDisable();
        }
            
        public static void ViEmuSettings()
        {
            try
            {
                // Fills the dialog from the current Hub preferences and writes all of them back
                // only if the dialog is confirmed.
                Settings v_sets = new Settings(Hub.Get().GetProductData());

                // center on current context
                v_sets.Owner = System.Windows.Application.Current.MainWindow;

                v_sets.SetDocsFile("file:///" + Hub.Get().GetInstallationFolder() + "\\Doc\\ViEmuDoc.html");

                v_sets.SetLicenseeName(Hub.Get().GetLicenseeName());

                // Thirteen values passed by position; their order is the same as the getters read
                // back after the dialog closes.
                v_sets.SetPrefValues(Hub.Get().GetPreference(Preference.PreferenceArea_EnablePlugin),
                    Hub.Get().GetPreference(Preference.PreferenceArea_IgnoreCapsLock),
                    Hub.Get().GetPreference(Preference.PreferenceArea_DefaultWinClipboard),
                    Hub.Get().GetPreference(Preference.PreferenceArea_Beep),
                    Hub.Get().GetPreference(Preference.PreferenceArea_InsVSMark),
                    Hub.Get().GetPreference(Preference.PreferenceArea_PreventReadOnly),
                    Hub.Get().GetPreference(Preference.PreferenceArea_UseVSSelection),
                    Hub.Get().GetPreference(Preference.PreferenceArea_WinWordWrap),
                    Hub.Get().GetPreference(Preference.PreferenceArea_TextMarkers),
                    Hub.Get().GetPreference(Preference.PreferenceArea_IgnoreCase),
                    Hub.Get().GetPreference(Preference.PreferenceArea_SmartCase),
                    Hub.Get().GetPreference(Preference.PreferenceArea_HLSearch),
                    Hub.Get().GetPreference(Preference.PreferenceArea_IncSearch));

                // ShowDialog returns a nullable bool. Only true saves; false or null discards
                // every change made in the dialog.
                Nullable<bool> result = v_sets.ShowDialog();

                if (result == true)
                {
                    // Every preference is written, changed or not; the menu is refreshed only
                    // after the last write.
                    Hub.Get().WritePreference(Preference.PreferenceArea_EnablePlugin, v_sets.GetPrefEnable());
                    Hub.Get().WritePreference(Preference.PreferenceArea_IgnoreCapsLock, v_sets.GetPrefIgnoreCapsLock());
                    Hub.Get().WritePreference(Preference.PreferenceArea_DefaultWinClipboard, v_sets.GetPrefDefaultWinClipboard());
                    Hub.Get().WritePreference(Preference.PreferenceArea_Beep, v_sets.GetPrefBeep());
                    Hub.Get().WritePreference(Preference.PreferenceArea_InsVSMark, v_sets.GetPrefInsVSMark());
                    Hub.Get().WritePreference(Preference.PreferenceArea_PreventReadOnly, v_sets.GetPrefPreventReadOnly());
                    Hub.Get().WritePreference(Preference.PreferenceArea_UseVSSelection, v_sets.GetPrefUseVSSel());
                    Hub.Get().WritePreference(Preference.PreferenceArea_WinWordWrap, v_sets.GetPrefWinWordWrap());
                    Hub.Get().WritePreference(Preference.PreferenceArea_TextMarkers, v_sets.GetPrefTextMarkers());
                    Hub.Get().WritePreference(Preference.PreferenceArea_IgnoreCase, v_sets.GetPrefIgnoreCase());
                    Hub.Get().WritePreference(Preference.PreferenceArea_SmartCase, v_sets.GetPrefSmartCase());
                    Hub.Get().WritePreference(Preference.PreferenceArea_HLSearch, v_sets.GetPrefHLSearch());
                    Hub.Get().WritePreference(Preference.PreferenceArea_IncSearch, v_sets.GetPrefIncSearch());

                    // Needed because the enable setting may have changed in the dialog, and
                    // commands 2001 and 2002 depend on it.
                    UpdateMenuCommandsState();
                }
            }
            catch (System.Exception e)
            {
                ExceptionHandling.HandleException(e);
            }
        }

        /// <summary>
        /// Callback when the menu item is clicked. This opens the ViEmu settings dialog
        /// </summary>
        private static void OnViEmuSettings(System.Object s, System.EventArgs e)
        {
            ViEmuSettings();
        }

        static public void ViEmuSupport()
        {
            try
            {
                // If the address cannot be opened, the exception goes to HandleException instead
                // of escaping the menu handler.
                System.Diagnostics.Process.Start("http://www.editor-product.example/support.html");
            }
            catch (System.Exception e)
            {
                ExceptionHandling.HandleException(e);
            }
        }

        private static void OnViEmuSupport(System.Object s, System.EventArgs e)
        {
            ViEmuSupport();
        }

        static public void ViEmuPurchase()
        {
            try
            {
                System.Diagnostics.Process.Start("http://www.editor-product.example/store.html");
            }
            catch (System.Exception e)
            {
                ExceptionHandling.HandleException(e);
            }
        }

        private static void OnViEmuPurchase(System.Object s, System.EventArgs e)
        {
            ViEmuPurchase();
        }

        static public void ViEmuDoc()
        {
            try
            {
                // Opens the same documentation path that the settings dialog receives; a missing
                // install folder or file ends in HandleException.
                System.Diagnostics.Process.Start(@"file:///" + Hub.Get().GetInstallationFolder() + @"\Doc\ViEmuDoc.html");
            }
            catch (System.Exception e)
            {
                ExceptionHandling.HandleException(e);
            }
        }

        private static void OnViEmuDoc(System.Object s, System.EventArgs e)
        {
            ViEmuDoc();
        }

        static public void ViEmuWebsite()
        {
            try
            {
                System.Diagnostics.Process.Start("http://www.editor-product.example");
            }
            catch (System.Exception e)
            {
                ExceptionHandling.HandleException(e);
            }
        }

        private static void OnViEmuWebsite(System.Object s, System.EventArgs e)
        {
            ViEmuWebsite();
        }

        static public void ViEmuCustomerArea()
        {
            try
            {
                System.Diagnostics.Process.Start("http://www.vendor.example/customer-area");
            }
            catch (System.Exception e)
            {
                ExceptionHandling.HandleException(e);
            }
        }

        static private void OnViEmuCustomerArea(System.Object s, System.EventArgs e)
        {
            ViEmuCustomerArea();
        }

        static public void ViEmuOpenInstallDir()
        {
            try
            {
                // Passes the bare folder path to Process.Start; a failure, such as a folder that
                // does not exist, is reported through HandleException.
                System.Diagnostics.Process.Start(Hub.Get().GetInstallationFolder());
            }
            catch (System.Exception e)
            {
                ExceptionHandling.HandleException(e);
            }
        }

        static private void OnViEmuOpenInstallDir(System.Object s, System.EventArgs e)
        {
            ViEmuOpenInstallDir();
        }

        static public void ViEmuEnterLicense()
        {
            try
            {
                // Modal: blocks until the license dialog is closed.
                Nullable<bool> result = new EnterLicense().ShowDialog();
            }
            catch (System.Exception e)
            {
                ExceptionHandling.HandleException(e);
            }
        }

        static void OnViEmuEnterLicense(System.Object s, System.EventArgs e)
        {
            ViEmuEnterLicense();
        }

        /// <summary>
        /// Sets menu commands checking according to current package versus Visual Studio state
        /// </summary>
        static private void UpdateMenuCommandsState()
        {
            CommandID v_cmdID = null;
            MenuCommand v_menuCommand = null;

            try
            {
                // Read before the service check, so an exception from the Hub is reported even
                // when no menu exists yet.
                bool v_bViEmuEnabled = Hub.Get().IsViEmuActive();

                // A null service means CreateMenu has not run, and nothing is changed.
                if (ms_qMenuSrvc != null)
                {
                    // 
                    // disable enable
                    //

                    v_cmdID = new CommandID(ViEmuGuids.guidViEmuTenCmdSet, 2002);
                    // FindCommand returns null for an ID that was never added, hence the check
                    // before the Checked state is set.
                    v_menuCommand = ms_qMenuSrvc.FindCommand(v_cmdID);

                    if (v_menuCommand != null)
                        v_menuCommand.Checked = v_bViEmuEnabled;

                    // The key-binding command is enabled exactly when the plugin is active, the
                    // same rule CreateMenu applies at startup.
                    v_cmdID = new CommandID(ViEmuGuids.guidViEmuTenCmdSet, 2001);
                    v_menuCommand = ms_qMenuSrvc.FindCommand(v_cmdID);

                    if (v_menuCommand != null)
                        v_menuCommand.Enabled = v_bViEmuEnabled;
                }
            }
            catch (System.Exception e)
            {
                ExceptionHandling.HandleException(e);
            }
        }

        //
        // Private attributes
        //

        static private bool ms_menuCreated = false;
        /// <summary>
        /// Null until CreateMenu stores the service; every later lookup goes through this field.
        /// </summary>
        static private OleMenuCommandService ms_qMenuSrvc = null;

        static private string ms_ViEmuCmdPrefix = "viemu"; // prefix is lowercase because CustomKeys.cs GetKeys() returns lowercase, and also there seems to have some internal lowering...
    }
}
