using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.TextManager.Interop;

namespace VSHub
{
    /// <summary>
    /// One text buffer, shared by all its views: the edits, the local marks, the classifiers and
    /// the undo groups.
    /// </summary>
    internal class ViEmuBuffer : IDisposable
    {
        ITextBuffer m_qVsBuffer;
        ViEmuListener m_qListener;
        readonly List<ViEmuView> m_lstViews = new List<ViEmuView>();
        readonly List<ViEmuClassifier> m_lstClassifiers = new List<ViEmuClassifier>();
        readonly Dictionary<char, ViEmuPos> m_dictLocalMarks = new Dictionary<char, ViEmuPos>();
        readonly ViEmuUndoManager m_qUndoManager = new ViEmuUndoManager();

        /// <summary>
        /// The listener is advised only where the editor has a legacy buffer for the text buffer.
        /// </summary>
        public ViEmuBuffer(ITextBuffer _qVsBuffer, IVsTextLines _qLines)
        {
            m_qVsBuffer = _qVsBuffer;
            // A buffer whose views all closed keeps its classifier, which the next views use again.
            ViEmuClassifier qClassifier;
            if (_qVsBuffer.Properties.TryGetProperty(typeof(ViEmuClassifier), out qClassifier))
            {
                m_lstClassifiers.Add(qClassifier);
            }
            m_qListener = new ViEmuListener();
            m_qListener.Advise(this, _qLines);
        }

        /// <summary>
        /// The ViEmuBuffer of a text buffer, made on first request.
        /// </summary>
        public static ViEmuBuffer FromTextBuffer(ITextBuffer _qVsBuffer)
        {
            return _qVsBuffer.Properties.GetOrCreateSingletonProperty(typeof(ViEmuBuffer), () =>
            {
                IVsEditorAdaptersFactoryService qAdapters = Hub.Get().GetEditorServices().GetEdAdaptersFactorySvc();
                IVsTextLines qLines = (qAdapters != null) ? qAdapters.GetBufferAdapter(_qVsBuffer) as IVsTextLines : null;
                return new ViEmuBuffer(_qVsBuffer, qLines);
            });
        }

        public ITextBuffer VsBuffer { get { return m_qVsBuffer; } }
        public ViEmuUndoManager UndoManager { get { return m_qUndoManager; } }

        public List<ViEmuClassifier> GetClassifiers()
        {
            return m_lstClassifiers;
        }

        public List<ViEmuView> GetViews()
        {
            return m_lstViews;
        }

        public void AddView(ViEmuView _qView)
        {
            m_lstViews.Add(_qView);
        }

        /// <summary>
        /// The buffer is released with its last view.
        /// </summary>
        public void RemoveView(ViEmuView _qView)
        {
            m_lstViews.Remove(_qView);
            if (m_lstViews.Count == 0)
            {
                Dispose();
            }
        }

        public void SetLocalMark(char _cMark, ViEmuPos _pos)
        {
            m_dictLocalMarks[_cMark] = _pos;
        }

        public void InsertText(SnapshotPoint _point, string _strText)
        {
            m_qVsBuffer.Insert(_point.Position, _strText);
        }

        /// <summary>
        /// Deletes from start up to, not including, end.
        /// </summary>
        public void DeleteText(ViEmuPos _start, ViEmuPos _end)
        {
            ITextSnapshot qSnapshot = m_qVsBuffer.CurrentSnapshot;
            SnapshotPoint start = Conversions.VirtualSnapshotPointFromPos(qSnapshot, _start).Position;
            SnapshotPoint end = Conversions.VirtualSnapshotPointFromPos(qSnapshot, _end).Position;
            m_qVsBuffer.Delete(Span.FromBounds(start, end));
        }

        public void ReplaceText(Span _span, string _strText)
        {
            m_qVsBuffer.Replace(_span, _strText);
        }

        /// <summary>
        /// The length of the line without its line break; 0 past the last line.
        /// </summary>
        public uint GetLineLength(uint _line)
        {
            ITextSnapshot qSnapshot = m_qVsBuffer.CurrentSnapshot;
            if (_line >= qSnapshot.LineCount)
            {
                return 0;
            }
            return (uint)qSnapshot.GetLineFromLineNumber((int)_line).Length;
        }

        public uint GetLineCount()
        {
            return (uint)m_qVsBuffer.CurrentSnapshot.LineCount;
        }

        public ITextSnapshotLine GetSnapshotLine(uint _line)
        {
            return m_qVsBuffer.CurrentSnapshot.GetLineFromLineNumber((int)_line);
        }

        public void Dispose()
        {
            m_qListener.Dispose();
            m_qVsBuffer.Properties.RemoveProperty(typeof(ViEmuBuffer));
        }
    }

    /// <summary>
    /// Undo groups that the engine opens around a change made of several edits, kept as linked
    /// undo transactions of the shell where it has them.
    /// </summary>
    internal class ViEmuUndoManager
    {
        int m_iCountUndoGroups = 0;

        public void BegUndoGroup()
        {
            ++m_iCountUndoGroups;
            IVsLinkedUndoTransactionManager qLinked = Hub.Get().GetEditorServices().GetLinkedUndoManager();
            if (qLinked != null)
            {
                qLinked.OpenLinkedUndo((uint)LinkedTransactionFlags.mdtDefault, "ViEmu");
            }
        }

        public void EndUndoGroup()
        {
            if (m_iCountUndoGroups > 0)
            {
                --m_iCountUndoGroups;
                IVsLinkedUndoTransactionManager qLinked = Hub.Get().GetEditorServices().GetLinkedUndoManager();
                if (qLinked != null)
                {
                    qLinked.CloseLinkedUndo();
                }
            }
        }

        public int GetCountUndoGroups()
        {
            return m_iCountUndoGroups;
        }

        public bool HasUndoGroups()
        {
            return m_iCountUndoGroups > 0;
        }

        /// <summary>
        /// True while the shell has linked undo transactions open that the engine did not open.
        /// </summary>
        public bool hasInternalUndoGroups()
        {
            int iOpen = 0;
            IVsLinkedUndoTransactionManager qLinked = Hub.Get().GetEditorServices().GetLinkedUndoManager();
            return qLinked != null && qLinked.CountOpenTransactions(ref iOpen) == 0 && iOpen > m_iCountUndoGroups;
        }

    }
}
