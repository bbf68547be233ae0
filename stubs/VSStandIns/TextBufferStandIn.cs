// STAND-IN: Visual Studio's text buffer (the editor's own implementation) is not served as a
// package. This replacement, for the tests only, keeps the text as immutable snapshots and makes a
// new snapshot for every edit; the members the code under test does not call throw.
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;

namespace VSStandIns
{
    /// <summary>
    /// A text buffer whose edits replace its current snapshot.
    /// </summary>
    public class TextBufferStandIn : ITextBuffer
    {
        TextSnapshotStandIn m_qSnapshot;
        readonly PropertyCollection m_qProperties = new PropertyCollection();

        public TextBufferStandIn(string _strText)
        {
            m_qSnapshot = new TextSnapshotStandIn(_strText);
        }

        public ITextSnapshot CurrentSnapshot { get { return m_qSnapshot; } }
        public PropertyCollection Properties { get { return m_qProperties; } }

        public ITextSnapshot Insert(int position, string text)
        {
            return Replace(new Span(position, 0), text);
        }

        public ITextSnapshot Delete(Span deleteSpan)
        {
            return Replace(deleteSpan, "");
        }

        public ITextSnapshot Replace(Span replaceSpan, string replaceWith)
        {
            string strOld = m_qSnapshot.GetText();
            if (replaceSpan.End > strOld.Length)
            {
                throw new ArgumentOutOfRangeException("replaceSpan");
            }
            m_qSnapshot = new TextSnapshotStandIn(strOld.Substring(0, replaceSpan.Start) + replaceWith + strOld.Substring(replaceSpan.End));
            return m_qSnapshot;
        }

        /// <summary>
        /// Handlers are dropped, so edits raise none of these events. Visual Studio's buffer raises
        /// Changing and Changed for every edit.
        /// </summary>
        public event EventHandler<SnapshotSpanEventArgs> ReadOnlyRegionsChanged { add { } remove { } }
        public event EventHandler<TextContentChangedEventArgs> Changed { add { } remove { } }
        public event EventHandler<TextContentChangedEventArgs> ChangedLowPriority { add { } remove { } }
        public event EventHandler<TextContentChangedEventArgs> ChangedHighPriority { add { } remove { } }
        public event EventHandler<TextContentChangingEventArgs> Changing { add { } remove { } }
        public event EventHandler PostChanged { add { } remove { } }
        public event EventHandler<ContentTypeChangedEventArgs> ContentTypeChanged { add { } remove { } }

        ITextEdit ITextBuffer.CreateEdit(EditOptions options, int? reiteratedVersionNumber, object editTag) { throw new NotSupportedException(); }
        ITextEdit ITextBuffer.CreateEdit() { throw new NotSupportedException(); }
        IReadOnlyRegionEdit ITextBuffer.CreateReadOnlyRegionEdit() { throw new NotSupportedException(); }
        void ITextBuffer.TakeThreadOwnership() { throw new NotSupportedException(); }
        bool ITextBuffer.CheckEditAccess() { throw new NotSupportedException(); }
        void ITextBuffer.ChangeContentType(IContentType newContentType, object editTag) { throw new NotSupportedException(); }
        bool ITextBuffer.IsReadOnly(int position) { throw new NotSupportedException(); }
        bool ITextBuffer.IsReadOnly(int position, bool isEdit) { throw new NotSupportedException(); }
        bool ITextBuffer.IsReadOnly(Span span) { throw new NotSupportedException(); }
        bool ITextBuffer.IsReadOnly(Span span, bool isEdit) { throw new NotSupportedException(); }
        NormalizedSpanCollection ITextBuffer.GetReadOnlyExtents(Span span) { throw new NotSupportedException(); }
        IContentType ITextBuffer.ContentType { get { throw new NotSupportedException(); } }
        bool ITextBuffer.EditInProgress { get { throw new NotSupportedException(); } }
    }

    /// <summary>
    /// The text at one moment, split into lines at CR LF, CR or LF.
    /// </summary>
    public class TextSnapshotStandIn : ITextSnapshot
    {
        readonly string m_strText;
        readonly List<int> m_lstLineStarts = new List<int>();
        readonly List<int> m_lstLineBreakLengths = new List<int>();

        public TextSnapshotStandIn(string _strText)
        {
            m_strText = _strText;
            m_lstLineStarts.Add(0);
            for (int ix = 0; ix < _strText.Length; ++ix)
            {
                // Only CR, LF and CR LF end a line here. Visual Studio's text model also breaks
                // lines at NEL, LS and PS.
                if (_strText[ix] == '\r' || _strText[ix] == '\n')
                {
                    int iBreak = (_strText[ix] == '\r' && ix + 1 < _strText.Length && _strText[ix + 1] == '\n') ? 2 : 1;
                    m_lstLineBreakLengths.Add(iBreak);
                    ix += iBreak - 1;
                    m_lstLineStarts.Add(ix + 1);
                }
            }
            m_lstLineBreakLengths.Add(0);
        }

        public int Length { get { return m_strText.Length; } }
        public int LineCount { get { return m_lstLineStarts.Count; } }
        public char this[int position] { get { return m_strText[position]; } }

        public string GetText() { return m_strText; }
        public string GetText(Span span) { return m_strText.Substring(span.Start, span.Length); }
        public string GetText(int startIndex, int length) { return m_strText.Substring(startIndex, length); }

        public ITextSnapshotLine GetLineFromLineNumber(int lineNumber)
        {
            if (lineNumber < 0 || lineNumber >= m_lstLineStarts.Count)
            {
                throw new ArgumentOutOfRangeException("lineNumber");
            }
            int iStart = m_lstLineStarts[lineNumber];
            int iBreak = m_lstLineBreakLengths[lineNumber];
            int iEnd = (lineNumber + 1 < m_lstLineStarts.Count) ? m_lstLineStarts[lineNumber + 1] - iBreak : m_strText.Length;
            return new TextSnapshotLineStandIn(this, lineNumber, iStart, iEnd - iStart);
        }

        public int GetLineNumberFromPosition(int position)
        {
            if (position < 0 || position > m_strText.Length)
            {
                throw new ArgumentOutOfRangeException("position");
            }
            int iLine = m_lstLineStarts.BinarySearch(position);
            return (iLine >= 0) ? iLine : ~iLine - 1;
        }

        public ITextSnapshotLine GetLineFromPosition(int position)
        {
            return GetLineFromLineNumber(GetLineNumberFromPosition(position));
        }

        ITrackingPoint ITextSnapshot.CreateTrackingPoint(int position, PointTrackingMode trackingMode) { throw new NotSupportedException(); }
        ITrackingPoint ITextSnapshot.CreateTrackingPoint(int position, PointTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) { throw new NotSupportedException(); }
        ITrackingSpan ITextSnapshot.CreateTrackingSpan(Span span, SpanTrackingMode trackingMode) { throw new NotSupportedException(); }
        ITrackingSpan ITextSnapshot.CreateTrackingSpan(Span span, SpanTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) { throw new NotSupportedException(); }
        ITrackingSpan ITextSnapshot.CreateTrackingSpan(int start, int length, SpanTrackingMode trackingMode) { throw new NotSupportedException(); }
        ITrackingSpan ITextSnapshot.CreateTrackingSpan(int start, int length, SpanTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) { throw new NotSupportedException(); }
        void ITextSnapshot.Write(System.IO.TextWriter writer, Span span) { throw new NotSupportedException(); }
        void ITextSnapshot.Write(System.IO.TextWriter writer) { throw new NotSupportedException(); }
        IContentType ITextSnapshot.ContentType { get { throw new NotSupportedException(); } }
        ITextVersion ITextSnapshot.Version { get { throw new NotSupportedException(); } }
        ITextBuffer ITextSnapshot.TextBuffer { get { throw new NotSupportedException(); } }
        IEnumerable<ITextSnapshotLine> ITextSnapshot.Lines { get { throw new NotSupportedException(); } }
        char[] ITextSnapshot.ToCharArray(int startIndex, int length) { throw new NotSupportedException(); }
        void ITextSnapshot.CopyTo(int sourceIndex, char[] destination, int destinationIndex, int count) { throw new NotSupportedException(); }
    }

    /// <summary>
    /// One line of a snapshot.
    /// </summary>
    public class TextSnapshotLineStandIn : ITextSnapshotLine
    {
        readonly ITextSnapshot m_qSnapshot;
        readonly int m_iLineNumber;
        readonly int m_iStart;
        readonly int m_iLength;

        public TextSnapshotLineStandIn(ITextSnapshot _qSnapshot, int _iLineNumber, int _iStart, int _iLength)
        {
            m_qSnapshot = _qSnapshot;
            m_iLineNumber = _iLineNumber;
            m_iStart = _iStart;
            m_iLength = _iLength;
        }

        public ITextSnapshot Snapshot { get { return m_qSnapshot; } }
        public int LineNumber { get { return m_iLineNumber; } }
        public int Length { get { return m_iLength; } }
        public SnapshotPoint Start { get { return new SnapshotPoint(m_qSnapshot, m_iStart); } }
        public SnapshotPoint End { get { return new SnapshotPoint(m_qSnapshot, m_iStart + m_iLength); } }
        public string GetText() { return m_qSnapshot.GetText(m_iStart, m_iLength); }

        int ITextSnapshotLine.LineBreakLength { get { throw new NotSupportedException(); } }
        int ITextSnapshotLine.LengthIncludingLineBreak { get { throw new NotSupportedException(); } }
        SnapshotPoint ITextSnapshotLine.EndIncludingLineBreak { get { throw new NotSupportedException(); } }
        SnapshotSpan ITextSnapshotLine.Extent { get { throw new NotSupportedException(); } }
        SnapshotSpan ITextSnapshotLine.ExtentIncludingLineBreak { get { throw new NotSupportedException(); } }
        string ITextSnapshotLine.GetTextIncludingLineBreak() { throw new NotSupportedException(); }
        string ITextSnapshotLine.GetLineBreakText() { throw new NotSupportedException(); }
    }
}
