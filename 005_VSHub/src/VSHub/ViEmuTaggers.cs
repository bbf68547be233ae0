/*
 * Keeps marker ranges for a buffer and reports them as tags, with two uses: hlsearch matches as
 * text markers and a painted visual selection. The subclasses add and remove ranges through the
 * base's protected list and AddRange. Each change raises TagsChanged for the whole current
 * snapshot, so the editor calls GetTags again. GetTags maps each stored range onto the snapshot of
 * the requested spans.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;

namespace VSHub
{
    /// <summary>
    /// Text-marker ranges of one view, each covering its start up to, not including, its end.
    /// </summary>
    internal class ViEmuMarkerTagger<T> : ITagger<T> where T : ITag
    {
        ITextBuffer m_qBuffer;
        T m_qTag;
        /// <summary>
        /// Protected so subclasses can remove or clear entries. They then call RaiseTagsChanged
        /// themselves, since only AddRange raises it for them.
        /// </summary>
        protected readonly List<ViEmuRange> m_lstMarkers = new List<ViEmuRange>();

        public ViEmuMarkerTagger(ITextBuffer _qBuffer, T _qTag)
        {
            m_qBuffer = _qBuffer;
            m_qTag = _qTag;
        }

        public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

        public IEnumerable<ITagSpan<T>> GetTags(NormalizedSnapshotSpanCollection _spans)
        {
            List<ITagSpan<T>> lstTags = new List<ITagSpan<T>>();
            if (_spans.Count == 0)
            {
                return lstTags;
            }
            // All spans of a normalized collection share one snapshot, so the first span's
            // snapshot is used.
            ITextSnapshot qSnapshot = _spans[0].Snapshot;
            foreach (ViEmuRange range in m_lstMarkers)
            {
                // Unlike the classifier, which clamps, this skips a range with either end past the
                // last line.
                if (range.Start.Line >= qSnapshot.LineCount || range.End.Line >= qSnapshot.LineCount)
                {
                    continue;
                }
                SnapshotPoint start = Conversions.VirtualSnapshotPointFromPos(qSnapshot, range.Start).Position;
                SnapshotPoint end = Conversions.VirtualSnapshotPointFromPos(qSnapshot, range.End).Position;
                // Zero-length ranges give no tag. A tag covers the whole range, not only its part
                // inside the requested spans.
                if (end > start && _spans.IntersectsWith(new NormalizedSnapshotSpanCollection(new SnapshotSpan(start, end))))
                {
                    lstTags.Add(new TagSpan<T>(new SnapshotSpan(start, end), m_qTag));
                }
            }
            return lstTags;
        }

        protected void AddRange(uint beg_line, uint beg_col, uint end_line, uint end_col)
        {
            // Every range is stored as a character range; GetTags never reads the range type.
            m_lstMarkers.Add(new ViEmuRange(new ViEmuPos(beg_line, beg_col), new ViEmuPos(end_line, end_col), nglib.TextRangeType.ViChar));
            RaiseTagsChanged();
        }

        protected void RaiseTagsChanged()
        {
            EventHandler<SnapshotSpanEventArgs> qHandler = TagsChanged;
            if (qHandler != null)
            {
                ITextSnapshot qSnapshot = m_qBuffer.CurrentSnapshot;
                qHandler(this, new SnapshotSpanEventArgs(new SnapshotSpan(qSnapshot, 0, qSnapshot.Length)));
            }
        }
    }

    /// <summary>
    /// The hlsearch matches of a view as text markers, used when ViEmuSearch hands them to the
    /// taggers (Module1.aaf).
    /// </summary>
    internal class ViEmuHLSearchTagger : ViEmuMarkerTagger<TextMarkerTag>
    {
        public ViEmuHLSearchTagger(ITextBuffer _qBuffer)
            : base(_qBuffer, new TextMarkerTag("PublicViEmuRange"))
        {
        }

        public void AddMarker(uint beg_line, uint beg_col, uint end_line, uint end_col)
        {
            AddRange(beg_line, beg_col, end_line, end_col);
        }

        /// <summary>
        /// Drops the markers that start between from and to.
        /// </summary>
        public void RemoveMarkers(ViEmuPos _from, ViEmuPos _to)
        {
            // Only a marker's start is tested, and both bounds are inclusive. A marker starting
            // exactly at _to is dropped even if it ends beyond it.
            m_lstMarkers.RemoveAll(r => r.Start >= _from && r.Start <= _to);
            RaiseTagsChanged();
        }

        public void ClearMarkers()
        {
            m_lstMarkers.Clear();
            RaiseTagsChanged();
        }
    }

    /// <summary>
    /// A painted visual selection as text markers; a block selection is one range a line.
    /// </summary>
    internal class ViEmuSelectionTagger : ViEmuMarkerTagger<ViEmuSelectionTag>
    {
        public ViEmuSelectionTagger(ITextBuffer _qBuffer)
            : base(_qBuffer, new ViEmuSelectionTag())
        {
        }

        public void SetSelection(uint beg_line, uint beg_col, uint end_line, uint end_col)
        {
            // Appends rather than replaces. A block selection therefore takes one call per line,
            // and an earlier selection stays until ClearSelection.
            AddRange(beg_line, beg_col, end_line, end_col);
        }

        public void ClearSelection()
        {
            m_lstMarkers.Clear();
            RaiseTagsChanged();
        }
    }
}
