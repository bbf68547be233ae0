using System;
using System.Runtime.InteropServices;
using nglib.bx.bz;

namespace nglib
{
    /// <summary>
    /// How a range covers the text: character-wise (NONE, or ViChar for a range the engine made
    /// inclusive of its last character), whole lines, or a rectangular block.
    /// </summary>
    public enum TextRangeType
    {
        NONE,
        ViChar,
        LINES,
        BLOCK
    }

    /// <summary>
    /// The engine's mode: normal (Command), visual (SELECT), insert (NGVIEMU_TEXT_INPUT) and typing
    /// a command line such as a '/' search (EDIT).
    /// </summary>
    public enum ViMode
    {
        Command,
        SELECT,
        NGVIEMU_TEXT_INPUT,
        EDIT
    }

    /// <summary>
    /// The caret shapes that ViEmuCaret.CalcCaretSize draws.
    /// </summary>
    public enum ViCaretShape
    {
        NGVIEMU_CARET_VERT,
        NGVIEMU_CARET_HORZ,
        NGVIEMU_CARET_UNDERSCORE,
        NGVIEMU_CARET_BLOCK
    }

    /// <summary>
    /// The engine options that the preferences set and the core reads.
    /// </summary>
    public enum ViOption
    {
        ViHighlightSearch,
        ViIgnoreCase,
        ViSmartCase,
        ViIncSearch
    }

    /// <summary>
    /// The first or the last visible line of a view.
    /// </summary>
    public enum ViScreenLine
    {
        W_TOP,
        W_BOTTOM
    }

    /// <summary>
    /// A keyboard key that has no character of its own.
    /// </summary>
    public enum ViSpecialKey
    {
        None,
        Escape,
        Enter,
        Back,
        Tab
    }

    /// <summary>
    /// One key handed to the engine: a character, or a special key, with its Ctrl and Shift state.
    /// </summary>
    public struct key_dotnet
    {
        public char Char;
        public ViSpecialKey Special;
        public bool Ctrl;
        public bool Shift;

        public key_dotnet(char _ch, bool _bCtrl)
        {
            Char = _ch;
            Special = ViSpecialKey.None;
            Ctrl = _bCtrl;
            Shift = false;
        }

        public key_dotnet(ViSpecialKey _special, bool _bCtrl, bool _bShift)
        {
            Char = '\0';
            Special = _special;
            Ctrl = _bCtrl;
            Shift = _bShift;
        }
    }

    /// <summary>
    /// A search as the engine keeps it in native memory (16 bytes): the pattern at offset 0, three
    /// flag bytes at 12, 13 and 14, and at 15 whether the compiled pattern is current.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    public struct search_t
    {
        [FieldOffset(0)] public gg m_pattern;
        [FieldOffset(12)] public byte m_bBackward;
        [FieldOffset(13)] public byte m_bIgnoreCase;
        [FieldOffset(14)] public byte m_bMatchCase;
        [FieldOffset(15)] public byte m_bCompiled;
    }

    /// <summary>
    /// The engine's mark banks; the listener only keeps a pointer to them.
    /// </summary>
    public struct cc
    {
    }
}

namespace nglib.bx.bz
{
    /// <summary>
    /// A native UTF-16 string of 12 bytes: a pointer to its characters and their count.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 12)]
    public unsafe struct gg
    {
        [FieldOffset(0)] public char* m_pText;
        [FieldOffset(8)] public int m_iLength;
    }
}
