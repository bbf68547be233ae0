/*
 * Keeps three lists of ranges for one buffer and turns them into classification spans when the
 * editor asks through GetClassificationSpans. The Add, Remove, Set and Clear methods change these
 * lists, and each change raises ClassificationChanged for the whole current snapshot so that the
 * editor asks again. AddSpans maps each range onto the snapshot being classified, clamps or skips
 * ranges that the snapshot no longer holds, and keeps only the part inside the requested span.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;

namespace VSHub
{
    /// <summary>
    /// Reports the visual ranges, the hlsearch ranges and the incremental-search range of one
    /// buffer with the classification types whose formats Classification_VSHub.cs defines. A
    /// range covers its start up to, not including, its end.
    /// </summary>
    internal class ViEmuClassifier : IClassifier
    {
        /// <summary>
        /// Only its current snapshot is read, to size the span reported as changed.
        /// </summary>
        ITextBuffer m_qBuffer;
        IClassificationType m_qVisualRangeType;
        IClassificationType m_qHLSearchType;
        IClassificationType m_qIncSearchType;
        readonly List<ViEmuRange> m_lstVisualRanges = new List<ViEmuRange>();
        readonly List<ViEmuRange> m_lstHLSearchRanges = new List<ViEmuRange>();
        /// <summary>
        /// Holds at most one range, because Set_IncSearchRange clears it before adding.
        /// </summary>
        readonly List<ViEmuRange> m_lstIncSearchRange = new List<ViEmuRange>();

        public ViEmuClassifier(ITextBuffer _qBuffer, IClassificationTypeRegistryService _qRegistry)
        {
            m_qBuffer = _qBuffer;
            m_qVisualRangeType = _qRegistry.GetClassificationType("ViEmu Visual Range");
            m_qHLSearchType = _qRegistry.GetClassificationType("ViEmu HLSearch");
            m_qIncSearchType = _qRegistry.GetClassificationType("ViEmu Incremental Search");
        }

        public event EventHandler<ClassificationChangedEventArgs> ClassificationChanged;

        public void Add_VisualRange(ViEmuRange _range)
        {
            m_lstVisualRanges.Add(_range);
            RaiseChanged();
        }

        public void Clear_VisualRanges()
        {
            m_lstVisualRanges.Clear();
            RaiseChanged();
        }

        public void Add_HLSearchRange(ViEmuRange _range)
        {
            m_lstHLSearchRanges.Add(_range);
            RaiseChanged();
        }

        /// <summary>
        /// Drops the hlsearch ranges that start inside the given range.
        /// </summary>
        public void Remove_HLSearchRanges(ViEmuRange _range)
        {
            // Both bounds are inclusive, and only a range's start is tested. With _range
            // (4,0)-(4,80), an hlsearch range from (4,10) to (5,2) is dropped, but one from (3,5)
            // to (4,10) stays.
            m_lstHLSearchRanges.RemoveAll(r => r.Start >= _range.Start && r.Start <= _range.End);
            RaiseChanged();
        }

        public void Clear_HLSearchRanges()
        {
            m_lstHLSearchRanges.Clear();
            RaiseChanged();
        }

        public void Set_IncSearchRange(ViEmuRange _range)
        {
            m_lstIncSearchRange.Clear();
            m_lstIncSearchRange.Add(_range);
            RaiseChanged();
        }

        public void Clear_IncSearchRange()
        {
            m_lstIncSearchRange.Clear();
            RaiseChanged();
        }

        public IList<ClassificationSpan> GetClassificationSpans(SnapshotSpan _span)
        {
            List<ClassificationSpan> lstSpans = new List<ClassificationSpan>();
            AddSpans(lstSpans, _span, m_lstVisualRanges, m_qVisualRangeType);
            AddSpans(lstSpans, _span, m_lstHLSearchRanges, m_qHLSearchType);
            // Spans come in list order: visual, then hlsearch, then incremental search. A position
            // inside ranges of several kinds gets one span of each type.
            AddSpans(lstSpans, _span, m_lstIncSearchRange, m_qIncSearchType);
            return lstSpans;
        }

        /// <summary>
        /// The part of each range that falls inside the requested span; ends past a line or the
        /// last line are clamped by Conversions.
        /// </summary>
        static void AddSpans(List<ClassificationSpan> _lstSpans, SnapshotSpan _span, List<ViEmuRange> _lstRanges, IClassificationType _qType)
        {
            ITextSnapshot qSnapshot = _span.Snapshot;
            foreach (ViEmuRange range in _lstRanges)
            {
                // A range whose start line is no longer in this snapshot, as after lines were
                // deleted, is left out.
                if (range.Start.Line >= qSnapshot.LineCount)
                {
                    continue;
                }
                SnapshotPoint start = Conversions.VirtualSnapshotPointFromPos(qSnapshot, range.Start).Position;
                SnapshotPoint end = (range.End.Line >= qSnapshot.LineCount)
                    ? new SnapshotPoint(qSnapshot, qSnapshot.Length)
                    : Conversions.VirtualSnapshotPointFromPos(qSnapshot, range.End).Position;
                // After clamping, the end can fall before the start. Such a range yields nothing,
                // since SnapshotSpan rejects an end before its start.
                if (end < start)
                {
                    continue;
                }
                SnapshotSpan? overlap = new SnapshotSpan(start, end).Intersection(_span);
                if (overlap.HasValue && overlap.Value.Length > 0)
                {
                    _lstSpans.Add(new ClassificationSpan(overlap.Value, _qType));
                }
            }
        }

        void RaiseChanged()
        {
            // The handler is read once into a local, so one removed between the check and the call
            // is not invoked as null. The whole snapshot is reported because a removed or cleared
            // range may lie anywhere.
            EventHandler<ClassificationChangedEventArgs> qHandler = ClassificationChanged;
            if (qHandler != null)
            {
                ITextSnapshot qSnapshot = m_qBuffer.CurrentSnapshot;
                qHandler(this, new ClassificationChangedEventArgs(new SnapshotSpan(qSnapshot, 0, qSnapshot.Length)));
            }
        }
    }
}
