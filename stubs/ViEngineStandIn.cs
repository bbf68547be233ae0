// STAND-IN: the vi engine (the native core that owns modes, motions, operators, registers and
// mappings) is not part of this project. This plain replacement, compiled into VSHub, keeps the
// mode and the options and maps single keys onto the project's own operations (ViEmuBufferOps,
// ViEmuSelection, ViEmuSearch, ViEmuCaret); it has no counts, registers, mappings or command line
// beyond the '/' search.
using System;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.VisualStudio.Text;
using nglib.bx.bz;
using VSHub;

namespace nglib
{
    /// <summary>
    /// The engine's option set.
    /// </summary>
    public class ViOptions
    {
        readonly bool[] m_abValues = new bool[Enum.GetValues(typeof(ViOption)).Length];

        public bool Get(ViOption _eOption)
        {
            return m_abValues[(int)_eOption];
        }

        public void Set(ViOption _eOption, bool _bValue)
        {
            m_abValues[(int)_eOption] = _bValue;
        }
    }

    /// <summary>
    /// Stands in for the vi engine: one mode and one cursor, taken from the view a key is for.
    /// </summary>
    public class ViCore
    {
        ViMode m_eMode = ViMode.Command;
        readonly ViOptions m_qOptions = new ViOptions();
        ViEmuView m_qView;
        ViEmuPos m_posCursor = new ViEmuPos(0, 0);
        ViEmuPos m_posAnchor = new ViEmuPos(0, 0);
        TextRangeType m_eSelType = TextRangeType.NONE;
        bool m_bPendingReplace = false;
        readonly StringBuilder m_sbPattern = new StringBuilder();
        ViEmuPos m_posSearchStart;

        public ViMode GetMode()
        {
            return m_eMode;
        }

        public ViOptions GetOptions()
        {
            return m_qOptions;
        }

        /// <summary>
        /// True while 'r' waits for the replacing character.
        /// </summary>
        public bool IsPendingReplace()
        {
            return m_bPendingReplace;
        }

        /// <summary>
        /// Takes the editor's caret and selection as the engine's after they changed outside it.
        /// </summary>
        internal void ResetFromView(ViEmuView _qView)
        {
            m_qView = _qView;
            if (_qView.Caret != null)
            {
                m_posCursor = CaretPos();
            }
            if (_qView.Selection.HaveInternalSel())
            {
                m_eMode = ViMode.SELECT;
                m_eSelType = _qView.Selection.GetInternalSelType();
                m_posAnchor = _qView.Selection.GetInternalSelBeg();
            }
            else if (m_eMode == ViMode.SELECT)
            {
                m_eMode = ViMode.Command;
            }
            m_bPendingReplace = false;
        }

        /// <summary>
        /// Handles one key for the view; false when the key is left to the editor.
        /// </summary>
        internal bool ProcessKey(ViEmuView _qView, key_dotnet _key)
        {
            if (_qView != m_qView)
            {
                m_qView = _qView;
                m_posCursor = new ViEmuPos(0, 0);
            }
            if (_qView.Caret != null)
            {
                m_posCursor = CaretPos();
            }

            bool bTaken;
            switch (m_eMode)
            {
                case ViMode.NGVIEMU_TEXT_INPUT:
                    bTaken = InsertModeKey(_key);
                    break;
                case ViMode.EDIT:
                    bTaken = SearchLineKey(_key);
                    break;
                default:
                    bTaken = CommandModeKey(_key);
                    break;
            }
            if (bTaken)
            {
                SyncView();
            }
            return bTaken;
        }

        bool CommandModeKey(key_dotnet _key)
        {
            ViEmuBufferOps qOps = m_qView.BufferOps;
            if (m_bPendingReplace)
            {
                m_bPendingReplace = false;
                if (_key.Special == ViSpecialKey.None && !_key.Ctrl && m_qView.Buffer.GetLineLength(m_posCursor.Line) > 0)
                {
                    qOps.ReplaceWithChar(m_posCursor, _key.Char);
                }
                return true;
            }
            if (_key.Ctrl)
            {
                if (_key.Char != 'v' && _key.Char != 'V')
                {
                    return false;
                }
                StartVisual(TextRangeType.BLOCK);
                return true;
            }
            if (_key.Special == ViSpecialKey.Escape)
            {
                m_eMode = ViMode.Command;
                return true;
            }
            bool bVisual = (m_eMode == ViMode.SELECT);
            uint firstLine = Math.Min(m_posAnchor.Line, m_posCursor.Line);
            uint lastLine = Math.Max(m_posAnchor.Line, m_posCursor.Line);
            switch (_key.Char)
            {
                case 'i':
                    m_eMode = ViMode.NGVIEMU_TEXT_INPUT;
                    break;
                case 'v':
                    StartVisual(TextRangeType.NONE);
                    break;
                case 'V':
                    StartVisual(TextRangeType.LINES);
                    break;
                case 'h':
                    if (m_posCursor.Col > 0)
                    {
                        --m_posCursor.Col;
                    }
                    break;
                case 'l':
                case ' ':
                    if (m_posCursor.Col + 1 < m_qView.Buffer.GetLineLength(m_posCursor.Line))
                    {
                        ++m_posCursor.Col;
                    }
                    break;
                case 'j':
                    if (m_posCursor.Line + 1 < m_qView.Buffer.GetLineCount())
                    {
                        ++m_posCursor.Line;
                    }
                    ClampCursor();
                    break;
                case 'k':
                    if (m_posCursor.Line > 0)
                    {
                        --m_posCursor.Line;
                    }
                    ClampCursor();
                    break;
                case 'x':
                    if (bVisual)
                    {
                        DeleteVisual(firstLine, lastLine);
                    }
                    else
                    {
                        qOps.DeleteChar(m_posCursor);
                    }
                    ClampCursor();
                    break;
                case 'r':
                    m_bPendingReplace = !bVisual;
                    break;
                case 'J':
                    m_posCursor = new ViEmuPos(m_posCursor.Line, m_qView.Buffer.GetLineLength(m_posCursor.Line));
                    qOps.JoinLines(m_posCursor.Line);
                    break;
                case '>':
                case '<':
                    if (!bVisual)
                    {
                        firstLine = lastLine = m_posCursor.Line;
                    }
                    if (_key.Char == '>')
                    {
                        qOps.Indent(firstLine, lastLine);
                    }
                    else
                    {
                        qOps.Unindent(firstLine, lastLine);
                    }
                    m_eMode = ViMode.Command;
                    m_posCursor = m_qView.Buffer.GetLineLength(firstLine) > 0 ? Hub.Get().Util.FirstNonSpaceInLineFromLineno(m_qView.Buffer.VsBuffer.CurrentSnapshot, firstLine) : new ViEmuPos(firstLine, 0);
                    break;
                case 'o':
                    qOps.SplitAndAutoindent(new ViEmuPos(m_posCursor.Line, m_qView.Buffer.GetLineLength(m_posCursor.Line)));
                    m_posCursor = CursorAfterSplit();
                    m_eMode = ViMode.NGVIEMU_TEXT_INPUT;
                    break;
                case '/':
                    m_sbPattern.Length = 0;
                    m_posSearchStart = m_posCursor;
                    m_eMode = ViMode.EDIT;
                    break;
            }
            return true;
        }

        bool InsertModeKey(key_dotnet _key)
        {
            ViEmuBufferOps qOps = m_qView.BufferOps;
            if (_key.Special == ViSpecialKey.Escape)
            {
                m_eMode = ViMode.Command;
                if (m_posCursor.Col > 0)
                {
                    --m_posCursor.Col;
                }
                return true;
            }
            if (_key.Special == ViSpecialKey.Enter)
            {
                qOps.SplitAndAutoindent(m_posCursor);
                m_posCursor = CursorAfterSplit();
                return true;
            }
            if (_key.Ctrl && (_key.Char == 't' || _key.Char == 'T'))
            {
                m_posCursor.Col += qOps.IndentRound(m_posCursor.Line);
                return true;
            }
            if (_key.Ctrl && (_key.Char == 'd' || _key.Char == 'D'))
            {
                m_posCursor.Col -= Math.Min(m_posCursor.Col, qOps.UnindentRound(m_posCursor.Line));
                return true;
            }
            if (_key.Special != ViSpecialKey.None || _key.Ctrl)
            {
                return false;
            }
            ViEmuPos posInserted = qOps.InsertChar(m_posCursor, _key.Char);
            m_posCursor = new ViEmuPos(posInserted.Line, posInserted.Col + 1);
            return true;
        }

        bool SearchLineKey(key_dotnet _key)
        {
            if (_key.Special == ViSpecialKey.Escape)
            {
                m_qView.Search.RemoveIncSearch();
                m_posCursor = m_posSearchStart;
                m_eMode = ViMode.Command;
            }
            else if (_key.Special == ViSpecialKey.Enter)
            {
                m_qView.Search.RemoveIncSearch();
                m_eMode = ViMode.Command;
                SnapshotSpan? match = FindNext();
                if (match.HasValue)
                {
                    m_posCursor = Conversions.ViEmuPosFromSnapshotPoint(match.Value.Start);
                }
                HighlightPattern();
            }
            else if (_key.Special == ViSpecialKey.None && !_key.Ctrl)
            {
                m_sbPattern.Append(_key.Char);
                if (m_qOptions.Get(ViOption.ViIncSearch))
                {
                    SnapshotSpan? match = FindNext();
                    if (match.HasValue)
                    {
                        m_qView.Search.SetIncSearch(Conversions.ViEmuPosFromSnapshotPoint(match.Value.Start), Conversions.ViEmuPosFromSnapshotPoint(match.Value.End));
                    }
                    else
                    {
                        m_qView.Search.RemoveIncSearch();
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Hands the typed pattern to the view's search as a native search_t.
        /// </summary>
        unsafe void HighlightPattern()
        {
            search_t* pSearch = Module1.ajj((search_t*)Module1.@new(16u));
            try
            {
                string strPattern = m_sbPattern.ToString();
                fixed (char* pText = strPattern)
                {
                    gg pattern = new gg();
                    pattern.m_pText = pText;
                    pattern.m_iLength = strPattern.Length;
                    Module1.ays((gg*)pSearch, &pattern);
                }
                m_qView.Search.HighlightSearch(pSearch, m_qOptions.Get(ViOption.ViIgnoreCase), m_qOptions.Get(ViOption.ViSmartCase));
            }
            finally
            {
                Module1.awr((gg*)pSearch);
                Module1.delete(pSearch, 16u);
            }
        }

        /// <summary>
        /// The next match of the pattern after where the search began, wrapping at the end.
        /// </summary>
        SnapshotSpan? FindNext()
        {
            string strPattern = m_sbPattern.ToString();
            bool bIgnoreCase = m_qOptions.Get(ViOption.ViIgnoreCase)
                && !(m_qOptions.Get(ViOption.ViSmartCase) && strPattern.ToLowerInvariant() != strPattern);
            Regex qRegex;
            try
            {
                qRegex = new Regex(strPattern, bIgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
            }
            catch (ArgumentException)
            {
                return null;
            }
            ITextSnapshot qSnapshot = m_qView.Buffer.VsBuffer.CurrentSnapshot;
            string strText = qSnapshot.GetText();
            int iFrom = Math.Min(Conversions.VirtualSnapshotPointFromPos(qSnapshot, m_posSearchStart).Position.Position + 1, strText.Length);
            Match match = qRegex.Match(strText, iFrom);
            if (!match.Success || match.Length == 0)
            {
                match = qRegex.Match(strText, 0);
            }
            if (!match.Success || match.Length == 0)
            {
                return null;
            }
            return new SnapshotSpan(qSnapshot, match.Index, match.Length);
        }

        void StartVisual(TextRangeType _eType)
        {
            m_eMode = ViMode.SELECT;
            m_eSelType = _eType;
            m_posAnchor = m_posCursor;
        }

        /// <summary>
        /// Deletes what visual mode selects and goes back to command mode.
        /// </summary>
        void DeleteVisual(uint _firstLine, uint _lastLine)
        {
            ViEmuBufferOps qOps = m_qView.BufferOps;
            ViEmuBuffer qBuffer = m_qView.Buffer;
            switch (m_eSelType)
            {
                case TextRangeType.LINES:
                    if (_lastLine + 1 < qBuffer.GetLineCount())
                    {
                        qOps.DeleteCharRange(new ViEmuPos(_firstLine, 0), new ViEmuPos(_lastLine + 1, 0));
                    }
                    else if (_firstLine > 0)
                    {
                        qOps.DeleteCharRange(new ViEmuPos(_firstLine - 1, qBuffer.GetLineLength(_firstLine - 1)), new ViEmuPos(_lastLine, qBuffer.GetLineLength(_lastLine)));
                    }
                    else
                    {
                        qOps.DeleteCharRange(new ViEmuPos(0, 0), new ViEmuPos(_lastLine, qBuffer.GetLineLength(_lastLine)));
                    }
                    m_posCursor = new ViEmuPos(Math.Min(_firstLine, qBuffer.GetLineCount() - 1), 0);
                    break;
                case TextRangeType.BLOCK:
                    uint firstCol = Math.Min(m_posAnchor.Col, m_posCursor.Col);
                    uint lastCol = Math.Max(m_posAnchor.Col, m_posCursor.Col);
                    for (uint line = _firstLine; line <= _lastLine; ++line)
                    {
                        uint length = qBuffer.GetLineLength(line);
                        if (firstCol < length)
                        {
                            qOps.DeleteCharRange(new ViEmuPos(line, firstCol), new ViEmuPos(line, Math.Min(lastCol + 1, length)));
                        }
                    }
                    m_posCursor = new ViEmuPos(_firstLine, firstCol);
                    break;
                default:
                    ViEmuPos beg, end;
                    VisualCharRange(out beg, out end);
                    qOps.DeleteCharRange(beg, end);
                    m_posCursor = beg;
                    break;
            }
            m_eMode = ViMode.Command;
        }

        /// <summary>
        /// A character-wise visual range takes in the character under its later end.
        /// </summary>
        void VisualCharRange(out ViEmuPos _beg, out ViEmuPos _end)
        {
            if (m_posCursor >= m_posAnchor)
            {
                _beg = m_posAnchor;
                _end = new ViEmuPos(m_posCursor.Line, m_posCursor.Col + 1);
            }
            else
            {
                _beg = m_posCursor;
                _end = new ViEmuPos(m_posAnchor.Line, m_posAnchor.Col + 1);
            }
        }

        ViEmuPos CursorAfterSplit()
        {
            return (m_qView.Caret != null) ? CaretPos() : new ViEmuPos(m_posCursor.Line + 1, 0);
        }

        /// <summary>
        /// The caret is drawn with WPF, so the methods that reach it stay apart from the rest and
        /// run only where the view has one.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        ViEmuPos CaretPos()
        {
            return m_qView.Caret.GetInternalPos();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void ShowCaret()
        {
            m_qView.Caret.SetInternalPos(m_posCursor);
            m_qView.Caret.SetCaretType(ViEmuModule.GetViCaretType(this));
        }

        void ClampCursor()
        {
            uint lineCount = m_qView.Buffer.GetLineCount();
            if (m_posCursor.Line >= lineCount)
            {
                m_posCursor.Line = lineCount - 1;
            }
            uint length = m_qView.Buffer.GetLineLength(m_posCursor.Line);
            if (m_posCursor.Col >= length)
            {
                m_posCursor.Col = (length > 0) ? length - 1 : 0;
            }
        }

        /// <summary>
        /// Shows the engine's cursor, selection and caret shape in the view.
        /// </summary>
        void SyncView()
        {
            ViEmuPos beg = m_posCursor;
            ViEmuPos end = m_posCursor;
            if (m_eMode == ViMode.SELECT)
            {
                beg = m_posAnchor;
                if (m_eSelType == TextRangeType.NONE)
                {
                    VisualCharRange(out beg, out end);
                }
                else if (m_eSelType == TextRangeType.BLOCK)
                {
                    // The block's right edge is shown exclusive, so it goes one past the last column.
                    beg = new ViEmuPos(m_posAnchor.Line, Math.Min(m_posAnchor.Col, m_posCursor.Col));
                    end = new ViEmuPos(m_posCursor.Line, Math.Max(m_posAnchor.Col, m_posCursor.Col) + 1);
                }
            }
            m_qView.Selection.SetInternalSelection(beg, end, m_eMode == ViMode.SELECT ? m_eSelType : TextRangeType.NONE);
            if (m_qView.Caret != null)
            {
                ShowCaret();
            }
            m_qView.UpdateVSCursorAndSelection();
        }
    }
}
