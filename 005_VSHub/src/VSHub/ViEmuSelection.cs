/*
 * Keeps a vi-style selection (begin, end, range type and an active flag) for one view and mirrors
 * it onto the editor. ViEmuModule.UseWPFSel picks the route: either drive the WPF text selection
 * directly, or push highlight ranges to selection taggers or buffer classifiers. Initialize must
 * run first; it stores the view and subscribes to SelectionChanged, and Dispose removes that
 * handler. UpdateVSSelection pushes internal state outward and records the positions it selected,
 * UpdateInternalSelection pulls the WPF selection back in, and AreInternalAndVsEqual compares the
 * live WPF selection with those recorded positions.
 */
using System;
using System.Collections.Generic;

using EnvDTE;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Text.Tagging;

using nglib;



namespace VSHub
{
    class ViEmuSelection : IDisposable
    {
        /// <summary>
        /// Owning view; null until Initialize, and most methods dereference it without a check, so
        /// they need Initialize to have run.
        /// </summary>
        private ViEmuView m_qView;
        private TextRangeType m_typeSel;
        /// <summary>
        /// True only if the vi mode was SELECT when SetInternalSelection last ran; begin and end
        /// are stored even when this is false.
        /// </summary>
        private bool m_bHaveSel;
        private ViEmuPos m_posSelBeg;
        private ViEmuPos m_posSelEnd;
        /// <summary>
        /// Whether the WPF selection is believed non-empty: set by UpdateVSSelection in WPF mode or
        /// when UpdateInternalSelection adopts a WPF selection, and always false after the non-WPF
        /// path.
        /// </summary>
        private bool m_bHaveVSSel;
        /// <summary>
        /// Ordered, end-of-line-resolved positions last written to WPF by UpdateVSSelection;
        /// AreInternalAndVsEqual compares the live selection against these to spot outside changes.
        /// </summary>
        private ViEmuPos m_posSavedSelBeg;
        private ViEmuPos m_posSavedSelEnd;
        /// <summary>
        /// Set by IgnoreNextConsolidate and cleared by Consolidate.
        /// </summary>
        private bool m_bIgnoreNextConsolidate;
        /// <summary>
        /// Ranges added by SetSelectionRange in either highlight mode, emptied by
        /// ClearSelectionRange.
        /// </summary>
        private readonly List<ViEmuRange> m_SelectionRanges = new List<ViEmuRange>();
        /// <summary>
        /// Taggers registered through AddSelectionMarker; each one receives every range when
        /// UseSelectionTaggers is on.
        /// </summary>
        private readonly List<ViEmuSelectionTagger> m_lstSelectionMarkers = new List<ViEmuSelectionTagger>();

        /// <summary>
        /// Starts with no selection and null positions; the view is attached later by Initialize.
        /// </summary>
        public ViEmuSelection()
        {
            m_qView          = null;
            m_bHaveSel       = false;
            m_posSelBeg      = ViEmuPos.NullPos;
            m_posSelEnd      = ViEmuPos.NullPos;
            m_typeSel        = TextRangeType.NONE;
            m_bHaveVSSel     = false;
            m_posSavedSelBeg = ViEmuPos.NullPos;
            m_posSavedSelEnd = ViEmuPos.NullPos;
            m_bIgnoreNextConsolidate = false;
        }

        //
        // Methods for use by both the VsEmu interface and the VsHub:
        //
        public void Initialize(ViEmuView _qView)
        {
            m_qView = _qView;

            // Subscribes only when a WPF view exists, since WpfSelection returns null otherwise.
            if (WpfSelection() != null)
                WpfSelection().SelectionChanged += OnSelectionChanged;
        }
        
        public bool HaveInternalSel()
        {
            return (m_bHaveSel);
        }

        public TextRangeType GetInternalSelType()
        {
            return (m_typeSel);
        }

        public ViEmuPos GetInternalSelBeg()
        {
            return (m_posSelBeg);
        }

        public ViEmuPos GetInternalSelEnd()
        {
            return (m_posSelEnd);
        }

        public void SetInternalSelection(ViEmuPos beg, ViEmuPos end, TextRangeType rngt)
        {
            m_posSelBeg= beg;
            m_posSelEnd= end;
            m_typeSel  = rngt;
            // The positions are kept whatever the mode, but the selection counts as active only in
            // SELECT mode, so UpdateVSSelection will clear the editor selection otherwise.
            m_bHaveSel = (Hub.Get().GetViMode() == ViMode.SELECT);
        }

        public void ResetInternalSelection()
        {
            m_bHaveSel   = false;
            m_bHaveVSSel = false;

            // Collapses both ends onto the caret, so a later non-empty check on begin and end
            // fails.
            ViEmuPos qCaretPos = m_qView.Caret.GetInternalPos();
            m_posSelBeg = qCaretPos;
            m_posSelEnd = m_posSelBeg;

            m_typeSel = TextRangeType.NONE;
        }

        //
        // Methods that reference the WPF selection (the "VS Selection"):
        //
        public bool HaveWpfSel()
        {
            return (!WpfSelection().IsEmpty);
        }

        public ViEmuPos GetWpfSelBeg()
        {
            // The anchor is where the selection started, so for a backward selection this begin
            // lies after GetWpfSelEnd; virtual space is dropped by taking Position.
            VirtualSnapshotPoint anchor = WpfSelection().AnchorPoint;
            return (Conversions.ViEmuPosFromSnapshotPoint(anchor.Position));
        }

        public ViEmuPos GetWpfSelEnd()
        {
            VirtualSnapshotPoint active = WpfSelection().ActivePoint;
            return (Conversions.ViEmuPosFromSnapshotPoint(active.Position));
        }

        public TextRangeType GetWpfSelType()
        {
            // Only box mode maps back to BLOCK; every stream selection reports NONE, so LINES is
            // never recovered from WPF.
            return ((WpfSelection().Mode == TextSelectionMode.Box) ? TextRangeType.BLOCK : TextRangeType.NONE);
        }

        public void SetWpfSelection(ViEmuPos beg, ViEmuPos end, TextRangeType rngt)
        {
            // Does nothing when no WPF view is attached.
            ViEmuView qView = m_qView;
            if (qView != null && qView.ViewWPF != null)
            {
                VirtualSnapshotPoint beg_point = Conversions.VirtualSnapshotPointFromPos(m_qView.ViewWPF.TextSnapshot, beg);
                VirtualSnapshotPoint end_point = Conversions.VirtualSnapshotPointFromPos(m_qView.ViewWPF.TextSnapshot, end);

                // The mode is set before Select so the two points are read as box corners or
                // stream ends accordingly.
                if (rngt == TextRangeType.BLOCK)
                    WpfSelection().Mode = TextSelectionMode.Box;
                else
                    WpfSelection().Mode = TextSelectionMode.Stream;

                WpfSelection().Select(beg_point, end_point);
            }
        }


        //
        // Methods concerning sync'ing the internal and WPF selections:
        // 
        public void AddSelectionMarker(ViEmuSelectionTagger qSelectionMarker)
        {
            m_lstSelectionMarkers.Add(qSelectionMarker);
        }

        /// <summary>
        /// Returns false only when a WPF selection was written from a non-empty internal one; every
        /// other path returns true.
        /// </summary>
        public bool UpdateVSSelection()
        {
            if (ViEmuModule.UseWPFSel)
            {
                // We have to operate WPF's selection directly:
                if (m_bHaveSel)
                {
                    // An internal selection with equal ends and type NONE selects nothing and
                    // falls through to Clear below.
                    if (m_posSelBeg != m_posSelEnd || m_typeSel != TextRangeType.NONE)
                    {
                        ViEmuPos posWPFSelBeg, posWPFSelEnd;

                        // Orders the ends for WPF: internal begin (5,3) and end (2,1) give WPF
                        // begin (2,1) and end (5,3).
                        bool bFwd = m_posSelBeg <= m_posSelEnd;
                        posWPFSelBeg = bFwd ? m_posSelBeg : m_posSelEnd;
                        posWPFSelEnd = bFwd ? m_posSelEnd : m_posSelBeg;

                        // A column of uint.MaxValue is replaced by the line length, e.g. a
                        // 10-character line gives column 10.
                        if (posWPFSelBeg.Col == uint.MaxValue)
                            posWPFSelBeg.Col = (uint)m_qView.ViewWPF.TextSnapshot.GetLineFromLineNumber((int)posWPFSelBeg.Line).Length;

                        if (posWPFSelEnd.Col == uint.MaxValue)
                            posWPFSelEnd.Col = (uint)m_qView.ViewWPF.TextSnapshot.GetLineFromLineNumber((int)posWPFSelEnd.Line).Length;

                        switch (m_typeSel)
                        {
                            case TextRangeType.LINES:
                                {
                                    // This is the equivalent of the 'ah'/'aH' text object to select entire lines,
                                    posWPFSelBeg = ViEmuModule.GetStartColumnPos(m_qView.ViewWPF.TextSnapshot, posWPFSelBeg.Line);

                                    uint nPosSelEndLine = posWPFSelEnd.Line;
                                    bool bSelectionNotLastLine = nPosSelEndLine < m_qView.ViewWPF.TextSnapshot.LineCount - 1;

                                    if (bSelectionNotLastLine)
                                        posWPFSelEnd = new ViEmuPos(nPosSelEndLine + 1, 0);
                                    else
                                        posWPFSelEnd = ViEmuModule.GetEndColumnPos(m_qView.ViewWPF.TextSnapshot, nPosSelEndLine);

                                    break;
                                }
                            case TextRangeType.BLOCK:
                                {
                                    // A single-column block selection needs one extra column, else no
                                    // character would be selected.
                                    int col_start = ViEmuModule.GetWPFLineGraphicalColumn(m_qView, posWPFSelBeg);
                                    int col_end = ViEmuModule.GetWPFLineGraphicalColumn(m_qView, posWPFSelEnd);
                                    bool isSingleColumnBlockSelect = col_start == col_end;
                                    if (isSingleColumnBlockSelect)
                                        posWPFSelBeg.Col += 1;

                                    break;
                                }
                        }  // end switch

                        // Mode is set before Select so the points are read as box corners for
                        // BLOCK and stream ends otherwise.
                        if (m_typeSel == TextRangeType.BLOCK)
                            WpfSelection().Mode = Microsoft.VisualStudio.Text.Editor.TextSelectionMode.Box;
                        else
                            WpfSelection().Mode = Microsoft.VisualStudio.Text.Editor.TextSelectionMode.Stream;

                        VirtualSnapshotPoint wpf_pos_beg = Conversions.VirtualSnapshotPointFromPos(m_qView.ViewWPF.TextSnapshot, posWPFSelBeg);
                        VirtualSnapshotPoint wpf_pos_end = Conversions.VirtualSnapshotPointFromPos(m_qView.ViewWPF.TextSnapshot, posWPFSelEnd);
                        WpfSelection().Select(wpf_pos_beg, wpf_pos_end);

                        // Recorded for AreInternalAndVsEqual, after the LINES and BLOCK
                        // adjustments, so they match what WPF was given.
                        m_posSavedSelBeg = posWPFSelBeg;
                        m_posSavedSelEnd = posWPFSelEnd;

                        m_bHaveVSSel = (posWPFSelBeg != posWPFSelEnd);
                        return false;
                    }
                }

                // Reached when there is no internal selection or it is empty, leaving WPF with no
                // selection.
                WpfSelection().Clear();
                m_bHaveVSSel = false;
            }
            else
            {
                // Not using WPF selection, so synthesize one from our internal selection state:
                ClearSelectionRange();

                // Highlights from the previous call were removed by ClearSelectionRange just
                // above, so each call rebuilds them from scratch.
                if (m_bHaveSel)
                {
                    switch (m_typeSel)
                    {
                        case TextRangeType.NONE:
                            {
                                // Resolves end-of-line columns against the buffer and adds one
                                // ordered range.
                                ViEmuPos posSelBeg = m_posSelBeg;
                                ViEmuPos posSelEnd = m_posSelEnd;

                                if (posSelBeg.Col == uint.MaxValue)
                                    posSelBeg.Col = m_qView.Buffer.GetLineLength(posSelBeg.Line);

                                if (posSelEnd.Col == uint.MaxValue)
                                    posSelEnd.Col = m_qView.Buffer.GetLineLength(posSelEnd.Line);

                                if (posSelBeg < posSelEnd)
                                    SetSelectionRange(posSelBeg, posSelEnd);
                                else
                                    SetSelectionRange(posSelEnd, posSelBeg);

                                break;
                            }
                        case TextRangeType.LINES:
                            {
                                // Returned ViEmuPos array has the char positions in selection. The first and 
                                // second item may be the same.
                                ViEmuPos[] visualSelection = new ViEmuPos[2];
                                GetVisualSelExtents(ref visualSelection[0], ref visualSelection[1]);

                                // So that we can create and select them from the "beginning-position" in the file 
                                // to the "end-position", we get the index of the visualSelection that has the
                                // first position
                                int nFirstPosIdx = ViEmuPos.FindFirst(visualSelection[0], visualSelection[1]);
                                // The other index holds the last position
                                int nLastPosIdx = (1 - nFirstPosIdx);

                                // This last one is the 'end'/'last' position line; but to correctly select the entire 
                                // line whilst creating the internal selection-range, we have to set the char position 
                                // to the 1 greater than the line length
                                ViEmuPos lastPos = new ViEmuPos(visualSelection[nLastPosIdx].Line,
                                    (1 + m_qView.Buffer.GetLineLength(visualSelection[nLastPosIdx].Line)));

                                ViEmuPos firstPos = new ViEmuPos(visualSelection[nFirstPosIdx].Line, 0);

                                SetSelectionRange(firstPos, lastPos);

                                break;
                            }
                        case TextRangeType.BLOCK:
                            {
                                // Block-selections are done by line and column, so we'll have to loop
                                // over the lines here to create the selection ranges

                                // Obtain 'proper' arrangement of "beginning" and "end" char position of selection
                                bool bIsForwardSelection = m_posSelBeg <= m_posSelEnd;
                                // Ordering is by position, so the begin column can still exceed
                                // the end column, e.g. begin (1,8) and end (4,2).
                                ViEmuPos blockPosSelBeg = bIsForwardSelection ? m_posSelBeg : m_posSelEnd;
                                ViEmuPos blockPosSelEnd = bIsForwardSelection ? m_posSelEnd : m_posSelBeg;

                                // Obtain correct line and col length:
                                blockPosSelBeg = ViEmuModule.GetWPFCorrectedBlockPos(m_qView, blockPosSelBeg);
                                blockPosSelEnd = ViEmuModule.GetWPFCorrectedBlockPos(m_qView, blockPosSelEnd);

                                // Be aware that the padded character positions make sure when creating
                                // the selection that it follows the selection precisely by including
                                // possible space-padding.
                                uint line_start = blockPosSelBeg.Line;
                                uint line_end = blockPosSelEnd.Line;
                                uint col_start = blockPosSelBeg.Col;
                                uint col_end = blockPosSelEnd.Col;
                                // Equal columns would select nothing, so the block is widened by
                                // one column, matching the WPF path.
                                if (col_start == col_end)
                                    col_end += 1;

                                // One range per line, line_end included; each line's columns are
                                // padded so short lines follow the block.
                                for (uint n = line_start; n <= line_end; ++n)
                                {
                                    var new_beg = new ViEmuPos(n, col_start);
                                    ViEmuPos start = ViEmuModule.GetPaddedPos(m_qView, new_beg);
                                    var new_end = new ViEmuPos(n, col_end);
                                    ViEmuPos end = ViEmuModule.GetPaddedPos(m_qView, new_end);
                                    // Swaps per line when the padded begin column lies right of
                                    // the end column, as in the (1,8) to (4,2) example.
                                    if (start.Col <= end.Col)
                                        SetSelectionRange(start, end);
                                    else
                                        SetSelectionRange(end, start);
                                }

                                break;
                            }
                    }  // end switch
                }
                else
                {
                    // With no internal selection the WPF selection is cleared as well, so it
                    // cannot show next to the synthesized highlights.
                    m_bHaveVSSel = false;
                    WpfSelection().Clear();
                }

                m_bHaveVSSel = false;
            }

            return true;
        }

        public void UpdateInternalSelection()
        {
            if (ViEmuModule.UseWPFSel)
            {
                ITextSelection qSel = WpfSelection();
                if (qSel != null && HaveWpfSel())
                {
                    // Anchor and active point are copied as they are, so begin may follow end;
                    // UpdateVSSelection reorders them when pushing back.
                    ViEmuPos beg     = GetWpfSelBeg();
                    m_posSelBeg = beg;

                    ViEmuPos end      = GetWpfSelEnd();
                    m_posSelEnd = end;

                    m_bHaveSel      = true;
                    m_bHaveVSSel    = true;
                    
                    if (qSel.Mode == Microsoft.VisualStudio.Text.Editor.TextSelectionMode.Box)
                        m_typeSel = TextRangeType.BLOCK;
                    else
                        m_typeSel = TextRangeType.NONE;
                }
                else
                {
                    // An empty or missing WPF selection collapses the internal one onto the caret.
                    ResetInternalSelection();
                }
            }
            else
                ResetInternalSelection();
        }

        public bool AreInternalAndVsEqual()
        {
            ITextSelection wpfSelection = WpfSelection();
            // In WPF mode, emptiness equal to the flag means disagreement: the flag says selected
            // yet WPF is empty, or the reverse.
            if (ViEmuModule.UseWPFSel && wpfSelection.IsEmpty == m_bHaveVSSel)
            {
                return (false);
            }

            // When a WPF selection is expected, its anchor and active point must equal the
            // recorded positions exactly, so a backward selection made outside compares unequal.
            if (m_bHaveVSSel)
            {
                ViEmuPos wpfBeg = GetWpfSelBeg();
                ViEmuPos wpfEnd = GetWpfSelEnd();
                if (wpfBeg != m_posSavedSelBeg || wpfEnd != m_posSavedSelEnd)
                {
                    return (false);
                }
            }

            return (true);
        }

        public void IgnoreNextConsolidate()
        {
            m_bIgnoreNextConsolidate = true;
        }

        public void Consolidate()
        {
            m_bIgnoreNextConsolidate = false;
        }

        //
        // Private methods.
        //
        private ITextSelection WpfSelection()
        {
            ViEmuView qView = m_qView;
            // Returns null when no view or no WPF view is attached; Initialize and Dispose check
            // for this before use.
            return ((qView != null && qView.ViewWPF != null) ? m_qView.ViewWPF.Selection : null);
        }

        private void GetVisualSelExtents(ref ViEmuPos pPosBeg, ref ViEmuPos pPosEnd)
        {
            // For types other than LINES the stored ends come back unchanged.
            pPosBeg = m_posSelBeg;
            pPosEnd = m_posSelEnd;

            // We need the entire lines (excluding the newlines) to be selected.
            if (m_typeSel == TextRangeType.LINES)
            {
                uint nPosSelBeg = m_posSelBeg.Line,
                     nPosSelEnd = m_posSelEnd.Line;

                if (nPosSelBeg > nPosSelEnd)
                {
                    // Selection is bottom-up
                    pPosBeg = ViEmuModule.GetEndColumnPos(m_qView.ViewWPF.TextSnapshot, nPosSelBeg);
                    pPosEnd = ViEmuModule.GetStartColumnPos(m_qView.ViewWPF.TextSnapshot, m_posSelEnd.Line);
                }
                else
                {
                    // Selection is top-down
                    pPosEnd = ViEmuModule.GetEndColumnPos(m_qView.ViewWPF.TextSnapshot, nPosSelEnd);
                    pPosBeg = ViEmuModule.GetStartColumnPos(m_qView.ViewWPF.TextSnapshot, m_posSelBeg.Line);
                }
            }
        }

        // Call this method to auto-create/update a selection range from the start to the end position
        private void SetSelectionRange(ViEmuPos start, ViEmuPos end)
        {
            // Each stored range has type NONE, whatever the selection type, since BLOCK is already
            // split into per-line ranges.
            ViEmuRange range = new ViEmuRange(start, end, TextRangeType.NONE);

            // Only one of the two highlight routes receives the range, chosen by
            // UseSelectionTaggers.
            if (ViEmuModule.UseSelectionTaggers) // optimized approach using the selection taggers
            {
                foreach (var tagger in m_lstSelectionMarkers)
                    tagger.SetSelection(start.Line, start.Col, end.Line, end.Col);
            }
            else // reliable but slower method through the classifiers
            {
                foreach (var classifier in m_qView.Buffer.GetClassifiers())
                    classifier.Add_VisualRange(range);
            }
            
            m_SelectionRanges.Add(range);
        }

        // Clears all selection range(s)
        private void ClearSelectionRange()
        {
            // optimized approach
            foreach (var tagger in m_lstSelectionMarkers)
                tagger.ClearSelection();

            // reliable but slow approach
            foreach (var classifier in m_qView.Buffer.GetClassifiers())
                classifier.Clear_VisualRanges();

            // Tagger and classifier highlights are both cleared above regardless of
            // UseSelectionTaggers, so a change of that setting leaves no stale highlights.
            m_SelectionRanges.Clear();
        }

        private void OnSelectionChanged(object sender, EventArgs args)
        {
            var extSystem = Hub.Get().GetExtensionCompatibilitySystem();
            if (extSystem != null && extSystem.IsResharperRenaming()) // ignore event while ReSharper renames buffers
                return;

            if (m_qView.KeyProcessor.IsProcessingKey()) // ignore events while KeyProcessor processes KeyInput
                return;

            // Short-circuiting means CheckExternalChanges runs only in WPF selection mode outside
            // EDIT mode; when it reports changes, the key processor is reset and the caret shape
            // re-derived from the core.
            if (ViEmuModule.UseWPFSel && Hub.Get().GetViMode() != ViMode.EDIT && m_qView.CheckExternalChanges(true))
            {
                m_qView.KeyProcessor.ResetFromExternalChanges();
                m_qView.Caret.SetCaretType(ViEmuModule.GetViCaretType(Hub.Get().GetViCore()));
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // Unsubscribes from the same selection Initialize subscribed to, provided the WPF view
            // is still attached.
            if (disposing && WpfSelection() != null)
                WpfSelection().SelectionChanged -= OnSelectionChanged;
        }

        public void Dispose()
        {
            Dispose(true);
            // No finalizer is shown, so SuppressFinalize here only follows the standard dispose
            // pattern.
            GC.SuppressFinalize(this);
        }
    }
}
