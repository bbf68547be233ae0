/*
 * Implements a WPF editor key processor bound to one view. Initialize binds the view, fills a list
 * of keys resolved from printable characters, subscribes to input-language changes and creates a
 * timer whose Tick goes to OnAmbiguousMappingTimeout. The preview key-down and key-up handlers act
 * only when the global UI hook and hub flags are set and a view is bound, and then pass the event
 * to TraceKey. Exceptions raised in the handlers are sent to ExceptionHandling.HandleException
 * instead of escaping to the editor. The key list is rebuilt on each input-language change, and
 * Dispose removes that subscription. A counter records keys in progress, and it can be queried or
 * reset from outside.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Input;
using NGBridge;
using nglib;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.ComponentModelHost;

using GUID = System.Guid;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using System.Windows.Controls;

namespace VSHub
{
    partial class ViEmuKeyProcessor : KeyProcessor, IDisposable
    {
        /// <summary>
        /// View this processor serves. It stays null until Initialize succeeds, and both preview
        /// key handlers check it before doing anything.
        /// </summary>
        ViEmuView m_qView;

        CLI_Helper.KeyProcessHelper.InternalKey m_resolvedKey;
        /// <summary>
        /// Keys resolved from printable characters by BuildInterceptedKeysList. The reference is
        /// readonly, so each rebuild clears and refills this same list rather than replacing it.
        /// </summary>
        private readonly List<CLI_Helper.KeyProcessHelper.InternalKey> m_lstKeysIntercepted_NI = new List<CLI_Helper.KeyProcessHelper.InternalKey>();

        /// <summary>
        /// Unsigned count of keys being processed. IsProcessingKey reports whether it is nonzero,
        /// and ResetProcessingKeyCounter forces it back to zero.
        /// </summary>
        UInt32 m_uProcessingKeys;
        /// <summary>
        /// Created by a successful Initialize with its Tick wired to OnAmbiguousMappingTimeout, and
        /// null before then.
        /// </summary>
        System.Windows.Forms.Timer m_TimerAmbiguousMappings;

        /// <summary>
        /// Leaves the processor unbound, so the key handlers do nothing until Initialize is given a
        /// usable view.
        /// </summary>
        public ViEmuKeyProcessor()
            : base()
        {
            m_qView = null;
            m_uProcessingKeys = 0;
        }
        
        /// <summary>
        /// Builds a new delegate for the removal. This works because delegates to the same method
        /// on the same target compare equal.
        /// </summary>
        private void RemoveInputLanguageHandler()
        {
            InputLanguageManager.Current.InputLanguageChanged -=
                new InputLanguageEventHandler(OnInputLanguageChanged);
        }

        /// <summary>
        /// Binds only when both the view and its ViewWPF are non-null, and then returns true.
        /// Otherwise it returns false and leaves every field untouched. Each successful call adds
        /// another language-changed subscription and creates a new timer. The return value is
        /// marshalled as a single byte for callers across the interop boundary.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public Boolean Initialize(ViEmuView _qView)
        {
            if (_qView != null && _qView.ViewWPF != null)
            {
                m_qView = _qView;
                // The list is built before the language handler is attached, so a populated list
                // exists before any rebuild can be triggered.
                BuildInterceptedKeysList();

                InputLanguageManager.Current.InputLanguageChanged += 
                    new InputLanguageEventHandler(OnInputLanguageChanged);

                // This method only creates the timer and attaches Tick. It does not set an
                // interval or start the timer.
                m_TimerAmbiguousMappings = new System.Windows.Forms.Timer();
                m_TimerAmbiguousMappings.Tick += 
                    new EventHandler(OnAmbiguousMappingTimeout);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Acts only when the global hook is enabled, the hub exists and a view is bound. The event
        /// is never marked handled here, so the key still reaches the editor.
        /// </summary>
        public override void PreviewKeyDown(KeyEventArgs args)
        {
            try
            {
                if (Module1.g_EnableUIHook && Module1.g_HubExists && m_qView != null)
                {
                    TraceKey(args);
                }
            }
            catch (Exception ex)
            {
                // Catching here keeps a failure in the key path from propagating into the editor's
                // input handling.
                ExceptionHandling.HandleException(ex);
            }
        }

        /// <summary>
        /// Uses the same three-part gate as PreviewKeyDown, so key-up events also reach TraceKey.
        /// </summary>
        public override void PreviewKeyUp(KeyEventArgs args)
        {
            try
            {
                if (Module1.g_EnableUIHook && Module1.g_HubExists && m_qView != null)
                {
                    TraceKey(args);
                 }
            }
            catch (Exception ex)
            {
                ExceptionHandling.HandleException(ex);
            }
        }

        /// <summary>
        /// Returns early when the hook is disabled. When it is enabled there is no further work
        /// either, so text input is never marked handled by this method.
        /// </summary>
        public override void PreviewTextInput(TextCompositionEventArgs args)
        {
            try
            {
                if (Module1.g_EnableUIHook == false)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                ExceptionHandling.HandleException(ex);
            }
        }

        /// <summary>
        /// Like PreviewTextInput, neither branch touches args, so text input passes through
        /// unchanged.
        /// </summary>
        public override void TextInput(TextCompositionEventArgs args)
        {
            try
            {
                if (Module1.g_EnableUIHook == false)
                {
                    return;
                }

            }
            catch (Exception ex)
            {
                ExceptionHandling.HandleException(ex);
            }
        }

        /// <summary>
        /// Forwards to the two-argument overload with false as the second argument. It is virtual,
        /// so a derived processor can replace this default.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool ProcessViEmuKey(key_dotnet key)
        {
            return ProcessViEmuKey(key, false);
        }

        /// <summary>
        /// True while m_uProcessingKeys is nonzero, for example 1 while a single key is counted.
        /// False only at exactly zero.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsProcessingKey()
        {
            return m_uProcessingKeys != 0;
        }


        /// <summary>
        /// Sets the counter straight to zero however many keys it currently holds.
        /// </summary>
        public void ResetProcessingKeyCounter()
        {
            m_uProcessingKeys = 0;
        }

        /// <summary>
        /// Clears the list, then adds the resolved key for every lowercase letter, every uppercase
        /// letter, the digits, the symbols after them and then the punctuation characters, in that
        /// order. The exception handler covers the whole fill, so a failure part-way leaves only
        /// the entries added before it.
        /// </summary>
        private void BuildInterceptedKeysList()
        {
            try
            {
                // Clearing first stops the rebuilds triggered by language changes from appending a
                // second copy of every entry.
                m_lstKeysIntercepted_NI.Clear();

                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('a'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('b'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('c'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('d'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('e'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('f'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('g'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('h'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('i'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('j'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('k'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('l'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('m'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('n'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('o'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('p'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('q'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('r'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('s'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('t'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('u'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('v'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('w'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('x'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('y'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('z'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('A'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('B'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('C'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('D'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('E'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('F'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('G'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('H'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('I'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('J'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('K'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('L'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('M'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('N'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('O'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('P'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('Q'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('R'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('S'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('T'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('U'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('V'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('W'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('X'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('Y'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('Z'));

                // Digits are added in keyboard-row order, 1 through 9 and then 0, followed by the
                // symbols !, @, #, $, %, ^, &, *, ( and ).
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('1'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('2'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('3'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('4'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('5'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('6'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('7'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('8'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('9'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('0'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('!'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('@'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('#'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('$'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('%'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('^'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('&'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('*'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('('));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey(')'));

                // Punctuation is added two characters at a time, such as '-' with '_' and '[' with
                // '{'.
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('-'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('_'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('='));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('+'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('['));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('{'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey(']'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('}'));
                
                // The backslash and the single quote need escaping inside C# character literals,
                // while the double quote does not.
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('\\'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('|'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey(';'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey(':'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('\''));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('"'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey(','));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('<'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('.'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('>'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('/'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('?'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('>'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('`'));
                m_lstKeysIntercepted_NI.Add(CLI_Helper.KeyProcessHelper.ResolveKey('~'));
                
            }
            catch (Exception ex)
            {
                ExceptionHandling.HandleException(ex);
            }

        }

        /// <summary>
        /// Returns true only when the vi mode is not Command and one of two conditions holds.
        /// Either the compatibility system reports one of its two checked extensions present, or
        /// the key is a letter while abbreviations are enabled. Example: with no extension present,
        /// abbreviations on and Key.K pressed in a non-Command mode, the letter test returns true.
        /// In Command mode every path returns false.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool CheckMustIntercept(KeyEventArgs args)
        {
            // A null compatibility system skips both extension checks and falls through to the
            // letter test.
            ExtensionCompatibilitySystem eCompatibility = Hub.Get().GetExtensionCompatibilitySystem();
            
            if (eCompatibility != null)
            {
                // The second extension check is evaluated only when the first one reports false.
                // Both branches apply the same mode test.
                if (eCompatibility.IsVisualAssistPresent())
                {
                    if (Hub.Get().GetViMode() != ViMode.Command)
                    {
                        return true;
                    }
                }
                else if (eCompatibility.IsResharperPresent())
                {
                    if (Hub.Get().GetViMode() != ViMode.Command)
                    {
                        return true;
                    }
                }
            }

            // Key.A through Key.Z is a contiguous range of the Key enumeration, so this matches
            // letter keys only. Shift state is not part of the test.
            if (args.Key >= Key.A && args.Key <= Key.Z && Module1.g_EnableAbbreviations)
            {
                if (Hub.Get().GetViMode() != ViMode.Command)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs on every input-language change. It catches exceptions because it is invoked from a
        /// WPF event, where a thrown exception would escape into the caller.
        /// </summary>
        private void OnInputLanguageChanged(object sender, InputLanguageEventArgs args)
        {
            try
            {
                BuildInterceptedKeysList();
            }
            catch (Exception ex)
            {
                ExceptionHandling.HandleException(ex);
            }
        }

        /// <summary>
        /// Reads the keyboard device from the event and has no other effect. This is all the work
        /// that the two preview key handlers perform.
        /// </summary>
        private void TraceKey(KeyEventArgs args)
        {
            KeyboardDevice kd = args.KeyboardDevice;
        }

        #region Dispose pattern code

        /// <summary>
        /// Only the managed path, when disposing is true, removes the input-language handler. With
        /// disposing false nothing is done.
        /// </summary>
        protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] Boolean disposing) {
          if (disposing)
          {
            RemoveInputLanguageHandler();
          }
        }

        /// <summary>
        /// Runs the managed dispose path and then suppresses finalization. A repeated call simply
        /// removes the handler again, which has no effect on an event it is no longer attached to.
        /// </summary>
        public void Dispose() {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
