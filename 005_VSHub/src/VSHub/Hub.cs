using System;
using System.IO;
using Microsoft.Win32;
using Microsoft.VisualStudio.Text;
using EnvDTE;
using NGBridge;
using nglib;

namespace VSHub
{
    /// <summary>
    /// The core's single entry point: it keeps the registry root, the product, the editor services
    /// and the engine, and the user's preferences.
    /// </summary>
    public class Hub
    {
        static Hub ms_qHub = null;

        RegistryKey m_qAppRegKeyRoot;
        ProductData m_qProductData;
        EditorServices m_qEditorServices;
        ExtensionCompatibilitySystem m_qExtensionCompatibilitySystem;
        ViCore m_qViCore;
        readonly HubUtil m_qUtil = new HubUtil();

        const string ms_strPendingSetKeybindings = "PendingSetKeybindings";

        public static Hub Get()
        {
            if (ms_qHub == null)
            {
                ms_qHub = new Hub();
            }
            return ms_qHub;
        }

        public HubUtil Util
        {
            get { return m_qUtil; }
        }

        /// <summary>
        /// Keyed to the environment's registry root; the licence and trial checks run before the
        /// preferences are applied, so that the extension is active only when they allow it.
        /// </summary>
        public void Initialize(RegistryKey _qAppRoot)
        {
            m_qAppRegKeyRoot = _qAppRoot;
            m_qProductData = new ProductData(EProduct.PROD_VS_VIEMU);

            // No preferences kept yet means this is the first start.
            bool bFirstStart;
            using (RegistryKey qKey = Registry.CurrentUser.OpenSubKey(PreferencesKeyName()))
            {
                bFirstStart = (qKey == null);
            }

            // The trial is judged anew at every start; a licence step that fails leaves it ended.
            Module1.g_bTrialRunning = false;
            try
            {
                ViEmuProt.InitializeLicenseStuff(m_qProductData);
            }
            catch (Exception e)
            {
                ExceptionHandling.HandleException(e);
            }

            m_qEditorServices = new EditorServices();
            m_qExtensionCompatibilitySystem = new ExtensionCompatibilitySystem();
            m_qExtensionCompatibilitySystem.Initialize();
            m_qViCore = new ViCore();

            foreach (Preference ePref in Enum.GetValues(typeof(Preference)))
            {
                ApplyPreference(ePref, GetPreference(ePref));
            }

            if (bFirstStart)
            {
                SetPendingSetKeybindings(true);
            }

            Module1.g_HubExists = true;

            if (GetPendingSetKeybindings())
            {
                try
                {
                    ViEmuMenu.SetViEmuKeybindings();
                }
                catch (Exception e)
                {
                    ExceptionHandling.HandleException(e);
                }
            }
        }

        public RegistryKey GetAppRegKeyRoot()
        {
            return m_qAppRegKeyRoot;
        }

        public EditorServices GetEditorServices()
        {
            return m_qEditorServices;
        }

        public ExtensionCompatibilitySystem GetExtensionCompatibilitySystem()
        {
            return m_qExtensionCompatibilitySystem;
        }

        public ProductData GetProductData()
        {
            return m_qProductData;
        }

        public ViCore GetViCore()
        {
            return m_qViCore;
        }

        public ViMode GetViMode()
        {
            return m_qViCore.GetMode();
        }

        /// <summary>
        /// The extension runs while it is enabled and a licence or the trial allows it.
        /// </summary>
        public bool IsViEmuActive()
        {
            return GetPreference(Preference.PreferenceArea_EnablePlugin)
                && (Module1.vep_CheckRegistered() || Module1.g_bTrialRunning);
        }

        /// <summary>
        /// A preference that was never written has its default: the extension, the editor's own
        /// selection, text markers and the beep are on, the rest off.
        /// </summary>
        public bool GetPreference(Preference _ePref)
        {
            using (RegistryKey qKey = Registry.CurrentUser.OpenSubKey(PreferencesKeyName()))
            {
                object qValue = (qKey != null) ? qKey.GetValue(_ePref.ToString()) : null;
                if (qValue is int)
                {
                    return ((int)qValue) != 0;
                }
            }
            return _ePref == Preference.PreferenceArea_EnablePlugin
                || _ePref == Preference.PreferenceArea_UseVSSelection
                || _ePref == Preference.PreferenceArea_TextMarkers
                || _ePref == Preference.PreferenceArea_Beep;
        }

        /// <summary>
        /// Keeps the value and lets it take effect at once.
        /// </summary>
        public void WritePreference(Preference _ePref, bool _bValue)
        {
            using (RegistryKey qKey = Registry.CurrentUser.CreateSubKey(PreferencesKeyName()))
            {
                qKey.SetValue(_ePref.ToString(), _bValue ? 1 : 0, RegistryValueKind.DWord);
            }
            ApplyPreference(_ePref, _bValue);
        }

        public void SetPendingSetKeybindings(bool _bPending)
        {
            using (RegistryKey qKey = Registry.CurrentUser.CreateSubKey(PreferencesKeyName()))
            {
                qKey.SetValue(ms_strPendingSetKeybindings, _bPending ? 1 : 0, RegistryValueKind.DWord);
            }
        }

        public bool GetPendingSetKeybindings()
        {
            using (RegistryKey qKey = Registry.CurrentUser.OpenSubKey(PreferencesKeyName()))
            {
                object qValue = (qKey != null) ? qKey.GetValue(ms_strPendingSetKeybindings) : null;
                return (qValue is int) && ((int)qValue) != 0;
            }
        }

        /// <summary>
        /// The folder VSHub.dll was loaded from, where the documentation page is shipped (the
        /// original folder, also where the assembly was shadow-copied).
        /// </summary>
        public string GetInstallationFolder()
        {
            return Path.GetDirectoryName(new Uri(typeof(Hub).Assembly.CodeBase).LocalPath);
        }

        /// <summary>
        /// The registered name, or an empty string while the product is not registered.
        /// </summary>
        public string GetLicenseeName()
        {
            if (!Module1.vep_CheckRegistered())
            {
                return "";
            }
            using (RegistryKey qKey = Registry.CurrentUser.OpenSubKey(@"Software\" + LicenseData.ShortNameForNewKey))
            {
                return (string)qKey.GetValue("LicenseName");
            }
        }

        /// <summary>
        /// Runs a Visual Studio command by name; with _bOnlyIfAvailable it runs only when the
        /// command is available in the current context.
        /// </summary>
        public bool ExecuteDTECommand(string _strCommand, bool _bOnlyIfAvailable)
        {
            try
            {
                DTE qDTE = m_qEditorServices.GetDTE();
                if (qDTE == null)
                {
                    return false;
                }
                if (_bOnlyIfAvailable && !qDTE.Commands.Item(_strCommand, 0).IsAvailable)
                {
                    return false;
                }
                qDTE.ExecuteCommand(_strCommand, "");
                return true;
            }
            catch (Exception e)
            {
                ExceptionHandling.HandleException(e);
                return false;
            }
        }

        string PreferencesKeyName()
        {
            return @"Software\" + m_qProductData.ShortName() + @"\Preferences";
        }

        /// <summary>
        /// Sets what reads the preference; the preferences not named here are kept for the
        /// settings dialog.
        /// </summary>
        void ApplyPreference(Preference _ePref, bool _bValue)
        {
            switch (_ePref)
            {
                case Preference.PreferenceArea_EnablePlugin:
                    Module1.g_EnableUIHook = IsViEmuActive();
                    ViEmuView.EnableCarets(Module1.g_EnableUIHook);
                    break;
                case Preference.PreferenceArea_HLSearch:
                    m_qViCore.GetOptions().Set(ViOption.ViHighlightSearch, _bValue);
                    break;
                case Preference.PreferenceArea_IgnoreCase:
                    m_qViCore.GetOptions().Set(ViOption.ViIgnoreCase, _bValue);
                    break;
                case Preference.PreferenceArea_SmartCase:
                    m_qViCore.GetOptions().Set(ViOption.ViSmartCase, _bValue);
                    break;
                case Preference.PreferenceArea_IncSearch:
                    m_qViCore.GetOptions().Set(ViOption.ViIncSearch, _bValue);
                    break;
                case Preference.PreferenceArea_UseVSSelection:
                    ViEmuModule.UseWPFSel = _bValue;
                    break;
                case Preference.PreferenceArea_TextMarkers:
                    ViEmuModule.UseSelectionTaggers = _bValue;
                    Module1.aaf = _bValue;
                    break;
            }
        }
    }

    /// <summary>
    /// Line helpers shared by the buffer operations.
    /// </summary>
    public class HubUtil
    {
        /// <summary>
        /// The first column of the line that is not a blank (a space or a tab).
        /// </summary>
        public ViEmuPos FirstNonSpaceInLineFromLineno(ITextSnapshot _qSnapshot, uint _line)
        {
            string strLine = _qSnapshot.GetLineFromLineNumber((int)_line).GetText();
            int iCol = 0;
            while (iCol < strLine.Length && (strLine[iCol] == ' ' || strLine[iCol] == '\t'))
            {
                ++iCol;
            }
            return new ViEmuPos(_line, (uint)iCol);
        }
    }
}
