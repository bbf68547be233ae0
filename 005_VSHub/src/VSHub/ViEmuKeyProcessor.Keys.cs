using System;
using System.Runtime.InteropServices;
using System.Windows.Input;
using nglib;

namespace VSHub
{
    partial class ViEmuKeyProcessor
    {
        /// <summary>
        /// While the extension is active, hands the key to the engine when the engine takes it:
        /// in insert mode only Escape and Ctrl keys, and the rest where CheckMustIntercept says
        /// so, reach it; the editor types the others itself.
        /// </summary>
        public override void KeyDown(KeyEventArgs args)
        {
            try
            {
                if (!Module1.g_EnableUIHook || !Module1.g_HubExists || m_qView == null || args.Handled)
                {
                    return;
                }
                key_dotnet key;
                if (!TranslateKey(args, out key))
                {
                    return;
                }
                if (Hub.Get().GetViMode() == ViMode.NGVIEMU_TEXT_INPUT
                    && key.Special != ViSpecialKey.Escape && !key.Ctrl && !CheckMustIntercept(args))
                {
                    return;
                }
                args.Handled = ProcessViEmuKey(key, true);
            }
            catch (Exception ex)
            {
                ExceptionHandling.HandleException(ex);
            }
        }

        /// <summary>
        /// Runs the engine on the key, counting the key as being processed meanwhile so that the
        /// selection and caret changes it makes are not taken as external. With
        /// _bCheckExternalChanges, changes the editor made since the last key are taken over first.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool ProcessViEmuKey(key_dotnet key, [MarshalAs(UnmanagedType.U1)] bool _bCheckExternalChanges)
        {
            if (m_qView == null || m_qView.GetStale())
            {
                return false;
            }
            bool bTaken = false;
            ++m_uProcessingKeys;
            try
            {
                if (_bCheckExternalChanges && Hub.Get().GetViMode() != ViMode.EDIT && m_qView.CheckExternalChanges(true))
                {
                    ResetFromExternalChanges();
                }
                bTaken = Hub.Get().GetViCore().ProcessKey(m_qView, key);
            }
            catch (Exception ex)
            {
                ExceptionHandling.HandleException(ex);
            }
            finally
            {
                --m_uProcessingKeys;
            }
            return bTaken;
        }

        /// <summary>
        /// The editor's caret or selection changed outside the engine: the engine takes them over
        /// and any pending key sequence ends.
        /// </summary>
        public void ResetFromExternalChanges()
        {
            if (m_TimerAmbiguousMappings != null)
            {
                m_TimerAmbiguousMappings.Stop();
            }
            Hub.Get().GetViCore().ResetFromView(m_qView);
        }

        /// <summary>
        /// The engine has no mappings, so an ambiguous sequence never waits: the timer only stops.
        /// </summary>
        private void OnAmbiguousMappingTimeout(object sender, EventArgs args)
        {
            m_TimerAmbiguousMappings.Stop();
        }

        /// <summary>
        /// Escape, Enter, Backspace, Tab and Space by name; a printable key through the intercepted-key
        /// list of the current layout, with Ctrl kept apart unless the layout needs it for the
        /// character.
        /// </summary>
        private bool TranslateKey(KeyEventArgs args, out key_dotnet key)
        {
            Key eKey = (args.Key == Key.System) ? args.SystemKey : args.Key;
            ModifierKeys eModifiers = args.KeyboardDevice.Modifiers;
            bool bCtrl = (eModifiers & ModifierKeys.Control) != 0;
            bool bShift = (eModifiers & ModifierKeys.Shift) != 0;
            switch (eKey)
            {
                case Key.Escape:
                    key = new key_dotnet(ViSpecialKey.Escape, bCtrl, bShift);
                    return true;
                case Key.Enter:
                    key = new key_dotnet(ViSpecialKey.Enter, bCtrl, bShift);
                    return true;
                case Key.Back:
                    key = new key_dotnet(ViSpecialKey.Back, bCtrl, bShift);
                    return true;
                case Key.Tab:
                    key = new key_dotnet(ViSpecialKey.Tab, bCtrl, bShift);
                    return true;
                case Key.Space:
                    key = new key_dotnet(' ', bCtrl);
                    return true;
            }
            foreach (CLI_Helper.KeyProcessHelper.InternalKey k in m_lstKeysIntercepted_NI)
            {
                if (k.Key == eKey && k.Modifiers == eModifiers)
                {
                    key = new key_dotnet(k.Char, false);
                    return true;
                }
            }
            if (bCtrl)
            {
                foreach (CLI_Helper.KeyProcessHelper.InternalKey k in m_lstKeysIntercepted_NI)
                {
                    if (k.Key == eKey && k.Modifiers == (eModifiers & ~ModifierKeys.Control))
                    {
                        key = new key_dotnet(k.Char, true);
                        return true;
                    }
                }
            }
            key = new key_dotnet();
            return false;
        }
    }
}
