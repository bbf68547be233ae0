using System;
using System.ComponentModel.Design;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using nglib;
using VSHub;

namespace InterceptVSLib
{
    /// <summary>
    /// The viemu.KeypressCtrl... commands that SetViEmuKeybindings binds: each hands Ctrl with its
    /// key to the focused view's key processor, since the editor would otherwise run its own
    /// command for that key.
    /// </summary>
    public static class KeypressCommands
    {
        /// <summary>
        /// The keys in the order of their command ids, from ms_iFirstCommandId on; the command
        /// table declares the same ids.
        /// </summary>
        public const string ms_strKeys = "BCDEFINOPQRTUVWY[]";
        public const int ms_iFirstCommandId = 3001;

        public static void CreateCommands(OleMenuCommandService _qMenuSrvc)
        {
            for (int ix = 0; ix < ms_strKeys.Length; ++ix)
            {
                char cKey = Char.ToLowerInvariant(ms_strKeys[ix]);
                CommandID qId = new CommandID(ViEmuGuids.guidViEmuTenCmdSet, ms_iFirstCommandId + ix);
                OleMenuCommand qCommand = new OleMenuCommand((s, e) => OnKeypress(cKey), qId);
                // While the extension is not active, the key is left to Visual Studio's own command.
                qCommand.BeforeQueryStatus += (s, e) => qCommand.Supported = Module1.g_EnableUIHook;
                _qMenuSrvc.AddCommand(qCommand);
            }
        }

        static void OnKeypress(char _cKey)
        {
            try
            {
                if (!Module1.g_EnableUIHook)
                {
                    return;
                }
                IVsTextView qViewLegacy;
                EditorServices qServices = Hub.Get().GetEditorServices();
                qServices.GetTextManager().GetActiveView(1, null, out qViewLegacy);
                IWpfTextView qViewWPF = (qViewLegacy != null) ? qServices.GetEdAdaptersFactorySvc().GetWpfTextView(qViewLegacy) : null;
                ViEmuView qView;
                if (qViewWPF != null && qViewWPF.Properties.TryGetProperty(typeof(ViEmuView), out qView) && qView.KeyProcessor != null)
                {
                    qView.KeyProcessor.ProcessViEmuKey(new key_dotnet(_cKey, true));
                }
            }
            catch (Exception e)
            {
                ExceptionHandling.HandleException(e);
            }
        }
    }
}
