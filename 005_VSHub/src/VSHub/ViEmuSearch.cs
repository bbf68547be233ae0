/*
 * Tracks and refreshes search-match highlighting for one view, working line range by line range. A
 * pattern is copied into a natively allocated search_t, and buffer edits or pattern changes mark
 * line ranges as pending rescan in a sorted list of regions. IHLS_Refresh then rescans only the
 * visible lines, and only when they are not already done and no undo group is open. Edits are
 * reported one at a time through NotifyBufferChange, or gathered into a single line span between
 * InitBatchedHLSearchUpdate and ApplyBatchedHLSearchUpdate. Initialize must run first, because
 * every other member uses the view and native object it sets up.
 */
using Microsoft.VisualStudio.Text;
using nglib;
using nglib.bx.bz;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
namespace VSHub
{
    internal partial class ViEmuSearch : IDisposable
    {
        private ViEmuView m_qView;

        /// <summary>
        /// Native copy of the pattern being highlighted, 16 bytes allocated in Initialize and
        /// released in Dispose_Unmanaged.
        /// </summary>
        private unsafe search_t* m_pHLSearch;
        private bool m_has_HLSearch;
        private bool m_highlighting;
        private bool m_HLSearch_ignorecase;
        private bool m_HLSearch_smartcase;
        /// <summary>
        /// While true, NotifyBufferChange only widens the m_HLSearch_upd_from..m_HLSearch_upd_to
        /// line span instead of rescanning.
        /// </summary>
        private bool m_HLSearch_batched_update;
        private uint m_HLSearch_upd_from;
        private uint m_HLSearch_upd_to;

        /// <summary>
        /// Line ranges with a rescan state, kept ordered by start and non-overlapping by IHLS_Mark;
        /// lines that no region covers count as not done.
        /// </summary>
        private readonly List<IHLSRegion> m_lIHLSRegions;
        /// <summary>
        /// Gates IHLS_Refresh; cleared whenever highlighting is switched off so no rescans happen.
        /// </summary>
        private bool m_ihls_active;
        private bool m_bHLRefreshNeeded;

        private readonly List<ViEmuHLSearchTagger> m_lstHLSearchMarkers;

        public unsafe ViEmuSearch()
        {
            m_lIHLSRegions = new List<IHLSRegion>();
            m_lstHLSearchMarkers = new List<ViEmuHLSearchTagger>();

            m_qView = null;
            m_pHLSearch = null;
            m_highlighting = false;
            m_has_HLSearch = false;

            m_HLSearch_ignorecase = false;
            m_HLSearch_smartcase = false;
            m_HLSearch_batched_update = false;
            m_HLSearch_upd_from = 0u;
            m_HLSearch_upd_to = 0u;

            m_ihls_active = false;
            m_bHLRefreshNeeded = false;
        }

        #region Destructor
        [HandleProcessCorruptedStateExceptions]
        ~ViEmuSearch()
        {
            Dispose(false);
        }
        #endregion

        private void Dispose_Managed()
        {
        }

        private unsafe void Dispose_Unmanaged()
        {
            search_t* pHLSearch = m_pHLSearch;
            if (pHLSearch != null)
            {
                Module1.awr((gg*)pHLSearch);
                Module1.delete(pHLSearch, 16u);
            }
        }

        /// <summary>
        /// If allocation or Module1.ajj throws, the 16 bytes are freed before rethrowing, so
        /// nothing leaks; a null allocation leaves m_pHLSearch null.
        /// </summary>
        public unsafe void Initialize(ViEmuView _qView)
        {
            m_qView = _qView;
            search_t* pHLSearch = (search_t*)Module1.@new(16u);
            search_t* pSearch;
            try
            {
                if (pHLSearch != null)
                {
                    pSearch = Module1.ajj(pHLSearch);
                }
                else
                {
                    pSearch = null;
                }
            }
            catch
            {
                Module1.delete(pHLSearch, 16u);
                throw;
            }
            m_pHLSearch = pSearch;
        }

        public unsafe void HighlightSearch(search_t* pSearch, [MarshalAs(UnmanagedType.U1)] bool ignorecase, [MarshalAs(UnmanagedType.U1)] bool smartcase)
        {
            // Rebuilds only when something changed: no pattern stored yet, highlighting off,
            // Module1.aze reports a difference from the stored pattern, or either case flag
            // differs; repeating the same search leaves the existing regions untouched.
            if (!m_has_HLSearch || !m_highlighting || !Module1.aze(pSearch, m_pHLSearch) || (ignorecase != m_HLSearch_ignorecase) || (smartcase != m_HLSearch_smartcase))
            {
                Module1.ays((gg*)m_pHLSearch, (gg*)pSearch);
                // The direction and case flags are copied field by field after Module1.ays has
                // been given both objects.
                m_pHLSearch->m_bBackward = pSearch->m_bBackward;
                m_pHLSearch->m_bIgnoreCase = pSearch->m_bIgnoreCase;
                m_pHLSearch->m_bMatchCase = pSearch->m_bMatchCase;
                Module1.azd(m_pHLSearch, false);
                m_has_HLSearch = true;
                m_HLSearch_ignorecase = ignorecase;
                m_HLSearch_smartcase = smartcase;
                // When the ViHighlightSearch option is on, the whole buffer is marked pending and
                // then only the visible part is rescanned; otherwise every existing highlight is
                // cleared.
                if (Module1.avv(Module1.avu(Hub.Get().GetViCore()), ViOption.ViHighlightSearch))
                {
                    uint line = m_qView.Buffer.GetLineCount() - 1u;
                    ViEmuPos bufferEnd = new ViEmuPos(line, m_qView.Buffer.GetLineLength(line));
                    ViEmuPos bufferStart = new ViEmuPos(0u, 0u);
                    InternalHighlightSearch(bufferStart, bufferEnd);
                    m_highlighting = true;
                    m_ihls_active = true;
                    IHLS_Refresh();
                }
                else
                {
                    m_ihls_active = false;
                    ClearHLSearchRanges();
                    m_highlighting = false;
                }
            }
        }

        /// <summary>
        /// Sends one character range to every classifier of the buffer; incremental-search ranges
        /// never go to the taggers.
        /// </summary>
        public void SetIncSearch(ViEmuPos start, ViEmuPos after_end)
        {
            ViEmuRange range = new ViEmuRange(start, after_end, TextRangeType.ViChar);
            foreach (ViEmuClassifier classifier in m_qView.Buffer.GetClassifiers())
            {
                classifier.Set_IncSearchRange(range);
            }
        }

        public void RemoveIncSearch()
        {
            foreach (ViEmuClassifier classifier in m_qView.Buffer.GetClassifiers())
            {
                classifier.Clear_IncSearchRange();
            }
        }

        /// <summary>
        /// IHLS_Refresh does nothing while undo groups are open, so this closes all of them,
        /// refreshes, then reopens the same count; with three open groups it ends three and begins
        /// three.
        /// </summary>
        public void ForceRefreshHLSearch()
        {
            int countUndoGroups = m_qView.Buffer.UndoManager.GetCountUndoGroups();
            if (0 < countUndoGroups)
            {
                int remaining = countUndoGroups;
                do
                {
                    m_qView.Buffer.UndoManager.EndUndoGroup();
                    remaining--;
                }
                while (remaining > 0);
            }
            IHLS_Refresh();
            if (0 < countUndoGroups)
            {
                int remaining = countUndoGroups;
                do
                {
                    m_qView.Buffer.UndoManager.BegUndoGroup();
                    remaining--;
                }
                while (remaining > 0);
            }
        }

        public void IHLS_Refresh()
        {
            // The refresh is skipped while an undo group or internal undo group is open, or when
            // highlighting is inactive, so pending regions stay pending until a later call.
            if ((m_qView.Buffer != null) && m_qView.Buffer.UndoManager != null && !m_qView.Buffer.UndoManager.HasUndoGroups() && !m_qView.Buffer.UndoManager.hasInternalUndoGroups() && m_ihls_active)
            {
                // Visible range comes from the snapshot lines Module1.asm returns for
                // ViScreenLine.W_TOP and W_BOTTOM; the bottom position uses the line end so the
                // last visible line is fully included.
                ITextSnapshotLine topLine = Module1.asm(m_qView.ViewWPF, ViScreenLine.W_TOP);
                ITextSnapshotLine bottomLine = Module1.asm(m_qView.ViewWPF, ViScreenLine.W_BOTTOM);
                ViEmuPos top = Conversions.ViEmuPosFromSnapshotPoint(topLine.Start);
                ViEmuPos bottom = Conversions.ViEmuPosFromSnapshotPoint(bottomLine.End);
                uint ending = bottom.Line;
                uint beginning = top.Line;
                // The whole visible span is rescanned if no single DONE region covers it, even if
                // part of it was already done; afterwards the span is marked DONE.
                if (!IHLS_IsFullyInState((int)beginning, (int)ending, IHLSRegionState.IHLS_DONE))
                {
                    LowLevelRescanHLS(top, bottom);
                    IHLS_Mark((int)beginning, (int)ending, IHLSRegionState.IHLS_DONE);
                }
            }
        }

        public void NotifyBufferChange(ViEmuPos start, ViEmuPos old_end, ViEmuPos new_end)
        {
            if (m_has_HLSearch && m_highlighting)
            {
                if (m_HLSearch_batched_update)
                {
                    int lineDelta = (int)(new_end.Line - old_end.Line);
                    // Only edits starting at or above the span's end move that end, since lines
                    // below them shift by the delta.
                    if (lineDelta > 0)
                    {
                        uint upd_to = m_HLSearch_upd_to;
                        if (start.Line <= upd_to)
                        {
                            m_HLSearch_upd_to = upd_to + (uint)lineDelta;
                        }
                    }
                    else
                    {
                        uint upd_to = m_HLSearch_upd_to;
                        if (start.Line <= upd_to)
                        {
                            // A zero delta also takes this branch, passing 0 to Module1.aux.
                            m_HLSearch_upd_to = Module1.aux(upd_to, (uint)(-lineDelta));
                        }
                    }
                    uint startLine = start.Line;
                    if (startLine < m_HLSearch_upd_from)
                    {
                        m_HLSearch_upd_from = startLine;
                    }
                    if (startLine > m_HLSearch_upd_to)
                    {
                        m_HLSearch_upd_to = startLine;
                    }
                    uint endLine = new_end.Line;
                    if (endLine < m_HLSearch_upd_from)
                    {
                        m_HLSearch_upd_from = endLine;
                    }
                    if (endLine > m_HLSearch_upd_to)
                    {
                        m_HLSearch_upd_to = endLine;
                    }
                }
                else
                {
                    // Unbatched edits rescan from the line above the edit through the end of the
                    // edit's last new line, then refresh the view at once.
                    ViEmuPos top = new ViEmuPos(start.Line, 0u);
                    ViEmuPos end = new ViEmuPos(new_end.Line, m_qView.Buffer.GetLineLength(new_end.Line));
                    if (top.Line != 0u)
                    {
                        top.Line--;
                    }
                    InternalHighlightSearch(top, end);
                    IHLS_Refresh();
                }
            }
        }

        public void SetHLRefreshNeeded([MarshalAs(UnmanagedType.U1)] bool _bValue)
        {
            m_bHLRefreshNeeded = _bValue;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool GetHLRefreshNeeded()
        {
            return m_bHLRefreshNeeded;
        }

        public void AddHLSearchMarker(ViEmuHLSearchTagger qHLSearchMarker)
        {
            m_lstHLSearchMarkers.Add(qHLSearchMarker);
        }

        public void AddHLSearchRange(uint beg_line, uint beg_col, uint end_line, uint end_col)
        {
            ViEmuPos end = new ViEmuPos(end_line, end_col);
            ViEmuPos beg = new ViEmuPos(beg_line, beg_col);
            ViEmuRange range = new ViEmuRange(beg, end, TextRangeType.ViChar);
            if (Module1.aaf)
            {
                foreach (ViEmuHLSearchTagger tagger in m_lstHLSearchMarkers)
                {
                    tagger.AddMarker(beg_line, beg_col, end_line, end_col);
                }
                return;
            }
            foreach (ViEmuClassifier classifier in m_qView.Buffer.GetClassifiers())
            {
                classifier.Add_HLSearchRange(range);
            }
        }

        /// <summary>
        /// Sets an inverted span (from the last line, to 0) so the first NotifyBufferChange
        /// collapses it onto the edited lines; a call while a batch is already open is ignored.
        /// </summary>
        public void InitBatchedHLSearchUpdate()
        {
            if (!m_HLSearch_batched_update)
            {
                m_HLSearch_upd_from = m_qView.Buffer.GetLineCount() - 1u;
                m_HLSearch_upd_to = 0u;
                m_HLSearch_batched_update = true;
            }
        }

        /// <summary>
        /// The batch flag is cleared even when highlighting is off, so every Init must be matched
        /// by an Apply or later edits keep being deferred.
        /// </summary>
        public void ApplyBatchedHLSearchUpdate()
        {
            if (m_HLSearch_batched_update)
            {
                if (m_has_HLSearch && m_highlighting)
                {
                    // Both ends are clamped to the last line, because lines counted during the
                    // batch may have been deleted since.
                    uint lineCount = m_qView.Buffer.GetLineCount() - 1u;
                    if (m_HLSearch_upd_from > lineCount)
                    {
                        m_HLSearch_upd_from = lineCount;
                    }
                    if (m_HLSearch_upd_to > lineCount)
                    {
                        m_HLSearch_upd_to = lineCount;
                    }
                    uint upd_from = m_HLSearch_upd_from;
                    uint upd_to = m_HLSearch_upd_to;
                    if (upd_to >= upd_from)
                    {
                        // One line above the span is included as well, matching the unbatched path
                        // in NotifyBufferChange.
                        if (m_HLSearch_upd_from != 0u)
                        {
                            m_HLSearch_upd_from--;
                        }
                        ViEmuPos top = new ViEmuPos(m_HLSearch_upd_from, 0u);
                        ViEmuPos end = new ViEmuPos(m_HLSearch_upd_to, m_qView.Buffer.GetLineLength(m_HLSearch_upd_to));
                        InternalHighlightSearch(top, end);
                        IHLS_Refresh();
                    }
                }
                m_HLSearch_batched_update = false;
            }
        }

        private void InternalHighlightSearch(ViEmuPos from, ViEmuPos to)
        {
            int first = (int)from.Line;
            if (0 < first)
            {
                first--;
            }
            int last = (int)to.Line;
            if (last < (int)(m_qView.Buffer.GetLineCount() - 1u))
            {
                last++;
            }
            IHLS_Mark(first, last, IHLSRegionState.IHLS_PENDING_RESCAN);
        }

        /// <summary>
        /// Carves first..last out of every overlapping region, then inserts one new region with the
        /// given state and merges neighbours; marking 5..10 pending inside [0..20 done] gives [0..4
        /// done], [5..10 pending], [11..20 done].
        /// </summary>
        private void IHLS_Mark(int first, int last, IHLSRegionState state)
        {
            int index = 0;
            if (0 < m_lIHLSRegions.Count)
            {
                do
                {
                    IHLSRegion value = m_lIHLSRegions[index];
                    int end = value.end;
                    if (end >= first)
                    {
                        int start = value.start;
                        if (start <= last)
                        {
                            // A region starting before the range keeps its head; if it also runs
                            // past the range, its tail is split off as a new region right after
                            // it, and that new region starts after last so the loop leaves it
                            // alone.
                            if (start < first)
                            {
                                if (end < last)
                                {
                                    value.end = first - 1;
                                }
                                else
                                {
                                    if (end > last)
                                    {
                                        IHLSRegion tail = default(IHLSRegion);
                                        tail.start = last + 1;
                                        tail.end = end;
                                        tail.state = value.state;
                                        m_lIHLSRegions.Insert(index + 1, tail);
                                    }
                                    value.end = first - 1;
                                }
                            }
                            else
                            {
                                if (end <= last)
                                {
                                    // A region lying wholly inside the range gets end below start,
                                    // so IHLS_RemoveEmpty drops it.
                                    value.end = start - 1;
                                }
                                else
                                {
                                    value.start = last + 1;
                                }
                            }
                        }
                    }
                    // IHLSRegion is a struct, so the list hands out a copy; writing it back is
                    // what applies the trim.
                    m_lIHLSRegions[index] = value;
                    index++;
                }
                while (index < m_lIHLSRegions.Count);
            }
            IHLS_RemoveEmpty();
            IHLSRegion region = default(IHLSRegion);
            region.start = first;
            region.end = last;
            region.state = state;
            int insertAt = 0;
            if (0 < m_lIHLSRegions.Count)
            {
                // Finds the first region starting after the new one's end so the list stays
                // ordered by start; if there is none, the region is appended.
                while (m_lIHLSRegions[insertAt].start <= region.end)
                {
                    insertAt++;
                    if (insertAt >= m_lIHLSRegions.Count)
                    {
                        m_lIHLSRegions.Add(region);
                        IHLS_CoalesceContiguous();
                        IHLS_RemoveEmpty();
                        return;
                    }
                }
                m_lIHLSRegions.Insert(insertAt, region);
            }
            else
            {
                m_lIHLSRegions.Add(region);
            }
            IHLS_CoalesceContiguous();
            IHLS_RemoveEmpty();
        }

        /// <summary>
        /// Drops every region whose end is not greater than its start, including those collapsed by
        /// IHLS_Mark; the index only advances when nothing was removed.
        /// </summary>
        private void IHLS_RemoveEmpty()
        {
            int index = 0;
            if (0 < m_lIHLSRegions.Count)
            {
                do
                {
                    IHLSRegion region = m_lIHLSRegions[index];
                    if (region.end <= region.start)
                    {
                        m_lIHLSRegions.RemoveAt(index);
                    }
                    else
                    {
                        index++;
                    }
                }
                while (index < m_lIHLSRegions.Count);
            }
        }

        /// <summary>
        /// Merges a region into its successor when they touch (next start equals end plus one) and
        /// share a state; the index stays put after a merge so a chain like [0..4], [5..9],
        /// [10..12] collapses into [0..12].
        /// </summary>
        private void IHLS_CoalesceContiguous()
        {
            int index = 0;
            if (0 < m_lIHLSRegions.Count)
            {
                int nextIndex = 1;
                do
                {
                    IHLSRegion value = m_lIHLSRegions[index];
                    if (nextIndex != m_lIHLSRegions.Count)
                    {
                        IHLSRegion next = m_lIHLSRegions[nextIndex];
                        if (next.start == value.end + 1 && value.state == next.state)
                        {
                            next.start = value.start;
                            m_lIHLSRegions[nextIndex] = next;
                            m_lIHLSRegions.RemoveAt(index);
                        }
                        else
                        {
                            index++;
                            nextIndex++;
                        }
                    }
                    else
                    {
                        index++;
                        nextIndex++;
                    }
                }
                while (index < m_lIHLSRegions.Count);
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        private bool IHLS_IsFullyInState(int first, int last, IHLSRegionState state)
        {
            foreach (IHLSRegion region in m_lIHLSRegions)
            {
                int end = region.end;
                if (end >= first)
                {
                    int start = region.start;
                    if (start <= last)
                    {
                        if (region.state != state)
                        {
                            break;
                        }
                        if (first >= start && last <= end)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        private void IHLS_Deactivate()
        {
            m_ihls_active = false;
            ClearHLSearchRanges();
        }

        /// <summary>
        /// Routes removal the same way AddHLSearchRange routes additions: to the taggers when
        /// Module1.aaf is set, otherwise to the classifiers.
        /// </summary>
        private void RemoveHLSearchRange(ViEmuRange range)
        {
            if (Module1.aaf)
            {
                foreach (ViEmuHLSearchTagger tagger in m_lstHLSearchMarkers)
                {
                    tagger.RemoveMarkers(range.Start, range.End);
                }
                return;
            }
            foreach (ViEmuClassifier classifier in m_qView.Buffer.GetClassifiers())
            {
                classifier.Remove_HLSearchRanges(range);
            }
        }

        /// <summary>
        /// Clears both the taggers and the classifiers regardless of Module1.aaf, so no highlights
        /// are left in either place.
        /// </summary>
        private void ClearHLSearchRanges()
        {
            foreach (ViEmuHLSearchTagger tagger in m_lstHLSearchMarkers)
            {
                tagger.ClearMarkers();
            }
            foreach (ViEmuClassifier classifier in m_qView.Buffer.GetClassifiers())
            {
                classifier.Clear_HLSearchRanges();
            }
        }

        private enum IHLSRegionState
        {
            IHLS_PENDING_RESCAN,
            IHLS_DONE
        }

        /// <summary>
        /// Inclusive line range; start and end are zero-based line indices of the buffer.
        /// </summary>
        private struct IHLSRegion
        {
            public int start;
            public int end;
            public IHLSRegionState state;
        }

        #region IDisposable Support
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (!disposing)
            {
                Dispose_Unmanaged();
            }
            else
            {
                Dispose_Managed();
                Dispose_Unmanaged();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Finalization is suppressed after the native memory has been freed, so the finalizer
            // does not release it a second time.
            System.GC.SuppressFinalize(this);
        }
        #endregion
    }
}
