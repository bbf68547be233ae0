using System;
using Microsoft.VisualStudio.Text;
using nglib;

namespace VSHub
{
    /// <summary>
    /// Settings and column helpers shared by the caret and the selection.
    /// </summary>
    internal static class ViEmuModule
    {
        public static bool s_bUseViEmuCaret = true;
        public static bool s_bCreateCaretInWpfView = true;
        /// <summary>
        /// The editor moves its caret to the active end of a selection; with this on, the caret is
        /// drawn at the engine's position instead.
        /// </summary>
        public static bool s_bUseMSBugWorkaround = true;

        /// <summary>
        /// The UseVSSelection preference: the editor's own selection shows visual mode.
        /// </summary>
        public static bool UseWPFSel = true;
        /// <summary>
        /// The TextMarkers preference: painted selections go to the view taggers.
        /// </summary>
        public static bool UseSelectionTaggers = true;

        /// <summary>
        /// Insert mode shows a thin bar, a command line a half cell, a pending replace an
        /// underscore, and the other modes a full cell.
        /// </summary>
        public static ViCaretShape GetViCaretType(ViCore _qCore)
        {
            if (_qCore.IsPendingReplace())
            {
                return ViCaretShape.NGVIEMU_CARET_UNDERSCORE;
            }
            switch (_qCore.GetMode())
            {
                case ViMode.NGVIEMU_TEXT_INPUT:
                    return ViCaretShape.NGVIEMU_CARET_BLOCK;
                case ViMode.EDIT:
                    return ViCaretShape.NGVIEMU_CARET_HORZ;
                default:
                    return ViCaretShape.NGVIEMU_CARET_VERT;
            }
        }

        public static ViEmuPos GetStartColumnPos(ITextSnapshot _qSnapshot, uint _line)
        {
            return new ViEmuPos(_line, 0);
        }

        public static ViEmuPos GetEndColumnPos(ITextSnapshot _qSnapshot, uint _line)
        {
            return new ViEmuPos(_line, (uint)_qSnapshot.GetLineFromLineNumber((int)_line).Length);
        }

        /// <summary>
        /// The screen column of a position: tabs reach the next tab stop, and virtual space past
        /// the line end counts one column a position.
        /// </summary>
        public static int GetWPFLineGraphicalColumn(ViEmuView _qView, ViEmuPos _pos)
        {
            string strLine = _qView.Buffer.GetSnapshotLine(_pos.Line).GetText();
            int iTabSize = _qView.EditorPreferences.GetTabSize();
            int iColumn = 0;
            for (uint ix = 0; ix < _pos.Col; ++ix)
            {
                if (ix < strLine.Length && strLine[(int)ix] == '\t')
                {
                    iColumn += iTabSize - (iColumn % iTabSize);
                }
                else
                {
                    ++iColumn;
                }
            }
            return iColumn;
        }

        /// <summary>
        /// A block corner as line and screen column, the end-of-line column taken as the line's
        /// length.
        /// </summary>
        public static ViEmuPos GetWPFCorrectedBlockPos(ViEmuView _qView, ViEmuPos _pos)
        {
            if (_pos.Col == uint.MaxValue)
            {
                _pos.Col = _qView.Buffer.GetLineLength(_pos.Line);
            }
            return new ViEmuPos(_pos.Line, (uint)GetWPFLineGraphicalColumn(_qView, _pos));
        }

        /// <summary>
        /// The character position on the line that shows at the given screen column; past the line
        /// end the missing columns are padding after the last character.
        /// </summary>
        public static ViEmuPos GetPaddedPos(ViEmuView _qView, ViEmuPos _posGraphical)
        {
            string strLine = _qView.Buffer.GetSnapshotLine(_posGraphical.Line).GetText();
            int iTabSize = _qView.EditorPreferences.GetTabSize();
            int iColumn = 0;
            uint ix = 0;
            while (ix < strLine.Length)
            {
                int iNext = (strLine[(int)ix] == '\t') ? iColumn + iTabSize - (iColumn % iTabSize) : iColumn + 1;
                if (iNext > _posGraphical.Col)
                {
                    return new ViEmuPos(_posGraphical.Line, ix);
                }
                iColumn = iNext;
                ++ix;
            }
            return new ViEmuPos(_posGraphical.Line, ix + (uint)Math.Max(0, (int)_posGraphical.Col - iColumn));
        }
    }
}
