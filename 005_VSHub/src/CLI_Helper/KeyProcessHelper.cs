using System;
using System.Runtime.InteropServices;
using System.Windows.Input;

namespace CLI_Helper
{
    /// <summary>
    /// Finds which key and modifiers type a character on the current keyboard layout.
    /// </summary>
    public class KeyProcessHelper
    {
        /// <summary>
        /// A character with the key and modifiers that type it; Key.None where the layout has no
        /// key for it.
        /// </summary>
        public struct InternalKey
        {
            public char Char;
            public Key Key;
            public ModifierKeys Modifiers;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern short VkKeyScanEx(char ch, IntPtr dwhkl);

        [DllImport("user32.dll")]
        static extern IntPtr GetKeyboardLayout(uint idThread);

        public static InternalKey ResolveKey(char _ch)
        {
            InternalKey key = new InternalKey();
            key.Char = _ch;
            key.Key = Key.None;
            key.Modifiers = ModifierKeys.None;

            short iScan = VkKeyScanEx(_ch, GetKeyboardLayout(0));
            if (iScan != -1)
            {
                // The low byte is the virtual key, the high byte the shift state it needs.
                key.Key = KeyInterop.KeyFromVirtualKey(iScan & 0xff);
                int iShiftState = (iScan >> 8) & 0xff;
                if ((iShiftState & 1) != 0)
                {
                    key.Modifiers |= ModifierKeys.Shift;
                }
                if ((iShiftState & 2) != 0)
                {
                    key.Modifiers |= ModifierKeys.Control;
                }
                if ((iShiftState & 4) != 0)
                {
                    key.Modifiers |= ModifierKeys.Alt;
                }
            }
            return key;
        }
    }
}
