/*
 * Carries out text edits on the buffer of one view: inserting and replacing characters, deleting
 * characters or ranges, joining and splitting lines, and indenting or unindenting lines.
 * Line/column ViEmuPos values are turned into snapshot points or spans, and the view's Buffer then
 * inserts, deletes or replaces text. Initialize must supply the view before any edit, because
 * every method goes through it. Most edits first record the '.' local mark at the edit position,
 * and exceptions from buffer edits are handed to ExceptionHandling.HandleException instead of
 * propagating. SplitAndAutoindent works differently: it moves the Visual Studio caret and runs the
 * Edit.BreakLine command, flagging the split while that command runs.
 */
using System;
using System.Data;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using NGBridge;
namespace VSHub
        {
    /// <summary>
    /// Holds no buffer state of its own; each edit reads the view's current snapshot when it runs.
    /// </summary>
    class ViEmuBufferOps : IDisposable
            {
        /// <summary>
        /// Null until Initialize is called; every edit method dereferences it without a check.
        /// </summary>
        ViEmuView m_qView;
        /// <summary>
        /// True only while SplitAndAutoindent's Edit.BreakLine command runs, so code reached during
        /// that command can tell the edit came from here by calling IsSplittingLine.
        /// </summary>
        bool m_splitting_line;
        bool m_bSomethingDone;
        ////////////////////////////////////////////////////////// 
        public ViEmuBufferOps() 
        {
            m_qView = null;
            m_splitting_line = false;
            m_bSomethingDone = false;
        }
        ////////////////////////////////////////////////////////// 
        public void Initialize(ViEmuView _qView)
        {
            m_qView = _qView;
        }


        /////////////////////////////////////////////////////////////////////////
        public ViEmuPos InsertChar(ViEmuPos _pos, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U2)] char _ch)
        {
            // The mark is recorded at the requested position even if the insert below fails.
            m_qView.Buffer.SetLocalMark('.', _pos);
            string strToInsert = "";

            VirtualSnapshotPoint pt = Conversions.VirtualSnapshotPointFromPos(m_qView.Buffer.VsBuffer.CurrentSnapshot, _pos);
            // When the converted point lies past the line end, the gap is filled with real spaces
            // so the character lands at the requested column instead of at the line end.
            if (pt.VirtualSpaces > 0)
            {
                strToInsert = new string(' ', pt.VirtualSpaces);
            }
            strToInsert = strToInsert + _ch;

            try
            {
                SnapshotPoint insPt = pt.Position;
                m_qView.Buffer.InsertText(insPt, strToInsert);
            }
            catch (Exception _e)
            {
                // A failed insert is reported and swallowed, and the new position below is still
                // computed from the intended text.
                ExceptionHandling.HandleException(_e);
            }

            // Only the padding counts toward the shift. For example, 3 virtual spaces give "   x"
            // of length 4, so the returned column is _pos.Col + 3; with no padding the same column
            // comes back.
            uint cmdcount = (uint)(strToInsert.Length - 1);
            ViEmuPos qNewPos = new ViEmuPos(_pos.Line, _pos.Col + cmdcount);
            return qNewPos;
        }
        /////////////////////////////////////////////////////////////////////////
        public void InsertString(ViEmuPos _pos, string _qText)
        {
            // Mirrors InsertChar, padding virtual space the same way, but inserts a whole string
            // and returns no position.
            m_qView.Buffer.SetLocalMark('.', _pos);
            string strToInsert = "";
            VirtualSnapshotPoint pt = Conversions.VirtualSnapshotPointFromPos(m_qView.Buffer.VsBuffer.CurrentSnapshot, _pos);
            if (pt.VirtualSpaces > 0)
            {
                strToInsert = new string(' ', pt.VirtualSpaces);
            }
            strToInsert = strToInsert + _qText;
            try
            {
                SnapshotPoint insPt = pt.Position;
                m_qView.Buffer.InsertText(insPt, strToInsert);
            }
            catch (Exception _e)
            {
                ExceptionHandling.HandleException(_e);
            }
        }
        /////////////////////////////////////////////////////////////////////////
        public void DeleteChar(ViEmuPos _pos)
        {
            m_qView.Buffer.SetLocalMark('.', _pos);
            uint linelen = m_qView.Buffer.GetLineLength(_pos.Line);

            uint col = _pos.Col;
            // At or past the line end nothing is deleted, so the line break is never removed here;
            // the mark is still set.
            if (col < linelen)
            {
                ViEmuPos endPos = new ViEmuPos(_pos.Line, col + 1);
                try
                {
                    m_qView.Buffer.DeleteText(_pos, endPos);
                }
                catch (Exception _e)
                {
                    ExceptionHandling.HandleException(_e);
                }
            }
        }

        public void DeleteCharRange(ViEmuPos _start, ViEmuPos _end)
        {
            // An empty range makes no edit and sets no mark.
            if (!(_start == _end))
            {
                // The mark uses the caller's _start, taken before the swap below.
                m_qView.Buffer.SetLocalMark('.', _start);

                // Endpoints may arrive in either order; they are swapped so the range passed to
                // DeleteText runs forward.
                if (_start > _end)
                {
                    ViEmuPos t = _start;
                    _start = _end;
                    _end = t;
                }
                try
                {
                    m_qView.Buffer.DeleteText(_start, _end);
                }
                catch (Exception _e)
                {
                    ExceptionHandling.HandleException(_e);
                }
            }
        }


        public ViEmuPos ReplaceWithChar(ViEmuPos _pos, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U2)] char _ch)
        {
            m_qView.Buffer.SetLocalMark('.', _pos);

            // Control characters below code 32, such as tab (9), are written as a plain space.
            if (_ch < 32)
            {
                _ch = ' ';
            }

            VirtualSnapshotPoint pt = Conversions.VirtualSnapshotPointFromPos(m_qView.Buffer.VsBuffer.CurrentSnapshot, _pos);
            SnapshotPoint spt = pt.Position;
            // Replaces exactly one character at the real (non-virtual) position, so any virtual
            // spaces in the converted point are ignored.
            Span s = new Span(spt.Position, 1);
            try
            {
                m_qView.Buffer.ReplaceText(s, new string(_ch, 1));
            }
            catch (Exception _e)
            {
                ExceptionHandling.HandleException(_e);
            }

            // The caret position is returned unchanged, since replacing does not move it.
            return _pos;
        }

        /////////////////////////////////////////////////////////////////////////
        public void JoinLines(uint _line, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool _bRemoveExtraWhiteSpace)
        {
            ViEmuPos pos0 = new ViEmuPos(_line, 0);
            // The mark goes to column 0 of the first line even when no join happens.
            m_qView.Buffer.SetLocalMark('.', pos0);

            // On the last line there is no following line, so nothing is joined.
            if (_line + 1 < m_qView.Buffer.GetLineCount())
            {
                ITextSnapshotLine lineCur = m_qView.Buffer.VsBuffer.CurrentSnapshot.GetLineFromLineNumber((int)_line);
                ITextSnapshotLine lineNext = m_qView.Buffer.VsBuffer.CurrentSnapshot.GetLineFromLineNumber((int)_line + 1);


                ViEmuPos nextFirstPos = new ViEmuPos();

                string strToInsert;
                if (_bRemoveExtraWhiteSpace)
                {
                    // With extra whitespace removal, leading whitespace of the next line is
                    // dropped and a single space is inserted. Otherwise the next line is joined
                    // as it stands, its leading whitespace kept.
                    nextFirstPos = Hub.Get().Util.FirstNonSpaceInLineFromLineno(m_qView.Buffer.VsBuffer.CurrentSnapshot, _line + 1);
                    // insert a space so that the joined lines don't run together
                    strToInsert = " ";
                }
                else
                {
                    nextFirstPos = new ViEmuPos(_line + 1, 0);
                    strToInsert = "";
                }

                SnapshotPoint nextLineStart = lineNext.Start;
                SnapshotPoint curLineEnd = lineCur.End;
                // The span runs from the end of the current line's text, just before its line
                // break, to the chosen column of the next line. It removes the break and, when
                // whitespace is stripped, the leading indent too. For example, "foo" followed by "
                // bar" with a first non-space column of 4 becomes "foo bar"; without stripping it
                // becomes "foo    bar".
                Span sp = Span.FromBounds(curLineEnd, nextLineStart + (int)nextFirstPos.Col);
                try
                {
                    m_qView.Buffer.ReplaceText(sp, strToInsert);
                }
                catch (Exception _e)
                {
                    ExceptionHandling.HandleException(_e);
                }
            }
        }
        /////////////////////////////////////////////////////////////////////////
        public void JoinLines(uint _line)
        {
            // Defaults to the whitespace-stripping join.
            JoinLines(_line, true);
        }
        /////////////////////////////////////////////////////////////////////////
        private void ReleaseResources()
        {
        }


        /////////////////////////////////////////////////////////////////////////
        public uint SplitLineAt(ViEmuPos _pos)
        {
            ITextSnapshotLine line = m_qView.Buffer.VsBuffer.CurrentSnapshot.GetLineFromLineNumber((int)_pos.Line);
            if (line == null)
            {
                // The returned line number is the next line whether or not a split happened.
                return _pos.Line + 1;
            }
            // The line break text comes from the editor preferences, not from the buffer's
            // existing line endings.
            string nlc = m_qView.EditorPreferences.GetNewLineCharacter();

            // A column past the line end is clamped, so the break goes at the end of the real text
            // and no virtual-space padding is created.
            if (_pos.Col > line.Length)
            {
                _pos.Col = (uint)line.Length;
            }

            try
            {
                VirtualSnapshotPoint pt = Conversions.VirtualSnapshotPointFromPos(m_qView.Buffer.VsBuffer.CurrentSnapshot, _pos);
                SnapshotPoint insPt = pt.Position;
                m_qView.Buffer.InsertText(insPt, nlc);
            }
            catch (Exception _e)
            {
                ExceptionHandling.HandleException(_e);
            }
            // The mark is set after the insert, at the clamped position.
            m_qView.Buffer.SetLocalMark('.', _pos);
            return _pos.Line + 1;
        }


        /////////////////////////////////////////////////////////////////////////
        public void SplitAndAutoindent(ViEmuPos _pos)
        {
            // The internal caret and selection are pushed to Visual Studio first, because the
            // command below acts on Visual Studio's own caret.
            m_qView.Caret.SetInternalPos(_pos);
            m_qView.Selection.ResetInternalSelection();
            m_qView.UpdateVSCursorAndSelection();
            m_splitting_line = true;
            // Visual Studio's line-break command is used so that the editor applies its own
            // automatic indentation to the new line.
            string strCommand = "Edit.BreakLine";

            Hub.Get().ExecuteDTECommand(strCommand, false);

            m_splitting_line = false;
            // After the command the internal caret is re-read from Visual Studio, since the
            // command moved it.
            m_qView.Caret.UpdateInternalPos();

            m_bSomethingDone = true;
            // The mark goes to column 0 of the new line, not to where the autoindent left the
            // caret.
            ViEmuPos newpos = new ViEmuPos(_pos.Line + 1, 0);
            m_qView.Buffer.SetLocalMark('.', newpos);
        }


        /////////////////////////////////////////////////////////////////////////
        #region INDENTING

        /////////////////////////////////////////////////////////////////////////
        public void Indent(uint _first_line, uint _last_line)
        {
            // Both bounds are inclusive; if _last_line is below _first_line, nothing is indented.
            for (uint line = _first_line; line <= _last_line; ++line)
            {
                Indent(line);
            }
        }

        /////////////////////////////////////////////////////////////////////////
        public uint Indent(uint _line)
        {
            // Empty lines are left unchanged so that no whitespace-only lines are created.
            if (m_qView.Buffer.GetLineLength(_line) > 0)
            {
                ViEmuPos linepos = new ViEmuPos(_line, 0);
                InsertString(linepos, m_qView.EditorPreferences.GetIndentString());
            }
            // Returns the indent string's length even for an empty line that was not edited; for
            // example, a 4-space indent string gives 4 and a single tab gives 1.
            return (uint)m_qView.EditorPreferences.GetIndentString().Length;
        }



        /////////////////////////////////////////////////////////////////////////
        public void Unindent(uint _first_line, uint _last_line)
        {
            for (uint line = _first_line; line <= _last_line; ++line)
            {
                Unindent(line);
            }
        }
        /////////////////////////////////////////////////////////////////////////
        public uint Unindent(uint _line)
        {
            // Removes up to one indent size worth of leading whitespace, one character at a time
            // from column 0. A space counts 1 toward that width and a tab counts the tab size.
            uint nIndentSpaceCount = (uint)m_qView.EditorPreferences.GetIndentSize();

            uint ws_count = (uint)0;    // return value
            uint uTabSize = (uint)m_qView.EditorPreferences.GetTabSize();

            char ch;
            uint ws_needed = nIndentSpaceCount;
            while (ws_needed != 0)
            {
                // A line number equal to the line count is past the last line, so the loop stops.
                if (_line == m_qView.Buffer.GetLineCount())
                {
                    break;
                }
                // The line is fetched again on each pass because every DeleteChar produces a new
                // snapshot.
                ITextSnapshotLine line = m_qView.Buffer.GetSnapshotLine(_line);
                if (line.Length > 0)
                {
                    SnapshotPoint sp = line.Start;
                    ch = sp.GetChar();
                    if (ch == ' ')
                    {
                        ViEmuPos qPos = new ViEmuPos(_line, 0);
                        DeleteChar(qPos);
                        ++ws_count;
                        --ws_needed;
                        continue;
                    }
                    if (ch == '\t')
                    {
                        ++ws_count;
                        ViEmuPos qPos = new ViEmuPos(_line, 0);
                        DeleteChar(qPos);
                        // A tab wider than the remaining need is still deleted, and the loop stops
                        // there. For example, with indent 4 and tab size 8, one tab is removed and
                        // the result is 1.
                        if (uTabSize <= ws_needed)
                        {
                            ws_needed = ws_needed - uTabSize;
                            continue;
                        }
                        else
                        {
                            break;
                        }
                    }
                    break;
                } // otherwise: empty line. nothing to flag as unindented
                else
                {
                    break;
                }
            }
            // If the line ended up empty before the full width was removed, the unmet width is
            // added. For example, "  " with indent 4 deletes 2 characters and returns 2 + 2 = 4.
            if (ws_needed != 0 && m_qView.Buffer.GetLineLength(_line) == 0)
            {
                ws_count = ws_needed + ws_count;
            }
            // Otherwise the result is the count of characters deleted, not the column width. For
            // example, "\tfoo" with tab size 4 returns 1.
            return ws_count;
        }

        ///////////////////////////////////////////////////////////////////////
        public uint IndentRound(uint line)
        {
            ITextSnapshotLine tsline = m_qView.Buffer.VsBuffer.CurrentSnapshot.GetLineFromLineNumber((int)line);
            if (tsline != null && tsline.Length > 0)
            {
                string sLine = tsline.GetText();
                uint x = (uint)0;      // for loop iterator
                if (0 < (uint)sLine.Length)
                {
                    // Counts leading spaces only; a tab ends the count. On an all-space line the
                    // count stops at the line length.
                    while (true)
                    {
                        if (sLine[(int)x] != ' ')
                        {
                            break;
                        }

                        ++x;
                        if (x >= (uint)sLine.Length)
                            break;
                    }
                }
                // The remainder past the last indent stop. For example, with indent size 4 and 6
                // leading spaces it is 2.
                uint valignod = x % (uint)m_qView.EditorPreferences.GetIndentSize();
                if (valignod != 0)
                {
                    // The misaligned spaces are removed first, so the indent string that follows
                    // lands the line on an indent stop: 6 spaces become 4, then 8.
                    ViEmuPos endPos = new ViEmuPos(line, valignod);
                    ViEmuPos startPos = new ViEmuPos(line, 0);
                    DeleteCharRange(startPos, endPos);
                }
                ViEmuPos qPos = new ViEmuPos(line, 0);
                InsertString(qPos, m_qView.EditorPreferences.GetIndentString());
                // really, we want this to be from the current pos to the next tab-stop
                // we use the indentsize as a kind of tabstop 
                return (uint)m_qView.EditorPreferences.GetIndentString().Length - valignod;
            }
            // An empty or missing line gets no edit, but the full indent length is still returned.
            return (uint)m_qView.EditorPreferences.GetIndentString().Length;
        }

        ///////////////////////////////////////////////////////////////////////
        public uint UnindentRound(uint line)
        {
            ITextSnapshotLine tsline = m_qView.Buffer.VsBuffer.CurrentSnapshot.GetLineFromLineNumber((int)line);
            if (tsline != null && tsline.Length > 0)
            {
                string sLine = tsline.GetText();
                uint x = (uint)0;      // for loop iterator
                if (0 < (uint)sLine.Length)
                {
                    while (true)
                    {
                        if (sLine[(int)x] != ' ')
                        {
                            break;
                        }

                        ++x;
                        if (x >= (uint)sLine.Length)
                            break;
                    }
                }
                uint ws_needed;
                // A misaligned line only loses its remainder and returns to the previous indent
                // stop; an aligned line loses a full indent. With indent size 4, 6 spaces drop to
                // 4 and 8 drop to 4.
                uint rectcmpsz = x % (uint)m_qView.EditorPreferences.GetIndentSize();
                if (rectcmpsz != 0)
                {
                    ws_needed = rectcmpsz;
                }
                else
                {
                    ws_needed = (uint)m_qView.EditorPreferences.GetIndentSize();
                }
                uint ws_count = 0;    // return value
                uint tabsz = (uint)m_qView.EditorPreferences.GetTabSize();

                char ch;
                while (ws_needed != 0)
                {
                    if (m_qView.Buffer.GetLineLength(line) > 0)
                    {
                        // The snapshot line is fetched again on each pass because each DeleteChar
                        // replaces the snapshot.
                        tsline = m_qView.Buffer.GetSnapshotLine(line);
                        sLine = tsline.GetText();
                        ch = sLine[0];
                        if (ch == ' ')
                        {
                            ViEmuPos startPos = new ViEmuPos(line, 0);
                            DeleteChar(startPos);
                            ++ws_count;
                            --ws_needed;
                            continue;
                        }
                        if (ch == '\t')
                        {
                            ++ws_count;
                            ViEmuPos startPos = new ViEmuPos(line, 0);
                            DeleteChar(startPos);
                            // As in Unindent, a tab wider than the remaining need is deleted and
                            // then ends the loop.
                            if (tabsz <= ws_needed)
                            {
                                ws_needed = ws_needed - tabsz;
                                continue;
                            }
                            else
                            {
                                break;
                            }
                        }
                        break;
                    } // otherwise: empty line. nothing to flag as unindented
                    else
                    {
                        break;
                    }
                }
                // If deleting emptied the line before the needed width was reached, the shortfall
                // is added to the returned count, as in Unindent.
                if (ws_needed != 0)
                {
                    tsline = m_qView.Buffer.VsBuffer.CurrentSnapshot.GetLineFromLineNumber((int)line);
                    if (tsline.Length == 0)
                    {
                        ws_count = ws_needed + ws_count;
                    }
                }
                return ws_count;
            }
            // Unlike Unindent, an empty or missing line reports 0 removed.
            return 0;
        }

        #endregion
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool IsSplittingLine()
        {
            // Read by callers while Edit.BreakLine runs inside SplitAndAutoindent; it is false at
            // all other times.
            return m_splitting_line;
        }



        /// <summary>
        /// Only the disposing path does any work, and ReleaseResources currently releases nothing.
        /// </summary>
        protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]bool disposing)
        {
            if (disposing)
            {
                ReleaseResources();
                return;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            // Standard dispose pattern: disposing explicitly suppresses finalization of this
            // object.
            GC.SuppressFinalize(this);
        }
    }

}
