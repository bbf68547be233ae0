using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Outlining;
using Microsoft.VisualStudio.TextManager.Interop;

namespace VSHub
{
    /// <summary>
    /// One editor view and the parts that act on it; the views of one text buffer share its
    /// ViEmuBuffer.
    /// </summary>
    internal class ViEmuView : IDisposable
    {
        ViEmuBuffer m_qBuffer;
        IWpfTextView m_qViewWPF;
        IVsTextView m_qViewLegacy;
        bool m_bStale;
        /// <summary>
        /// Every open view, so that enabling or disabling the extension reaches their carets.
        /// </summary>
        static readonly List<ViEmuView> ms_lstViews = new List<ViEmuView>();

        public ViEmuView(ViEmuBuffer _qBuffer, IWpfTextView _qViewWPF, IVsTextView _qViewLegacy)
        {
            m_qBuffer = _qBuffer;
            m_qViewWPF = _qViewWPF;
            m_qViewLegacy = _qViewLegacy;
            m_bStale = false;
        }

        public ViEmuBuffer Buffer { get { return m_qBuffer; } }
        public IWpfTextView ViewWPF { get { return m_qViewWPF; } }
        public IVsTextView ViewLegacy { get { return m_qViewLegacy; } }
        public ViEmuCaret Caret { get; private set; }
        public ViEmuSelection Selection { get; private set; }
        public ViEmuBufferOps BufferOps { get; private set; }
        public ViEmuSearch Search { get; private set; }
        public VSEdPrefs EditorPreferences { get; private set; }
        /// <summary>
        /// Set by the key processor provider when the editor asks for the view's key processor.
        /// </summary>
        public ViEmuKeyProcessor KeyProcessor { get; set; }

        /// <summary>
        /// Makes the view's parts; the caret is drawn in the WPF view, so a view without one has
        /// none.
        /// </summary>
        public void Initialize(IEditorOptions _qEdOptions)
        {
            EditorPreferences = new VSEdPrefs();
            EditorPreferences.Initialize(_qEdOptions);
            BufferOps = new ViEmuBufferOps();
            BufferOps.Initialize(this);
            Search = new ViEmuSearch();
            Search.Initialize(this);
            Selection = new ViEmuSelection();
            Selection.Initialize(this);
            if (m_qViewWPF != null)
            {
                InitializeCaret();
                // Lines that scroll into view get their search highlights.
                m_qViewWPF.LayoutChanged += (s, e) => Search.IHLS_Refresh();
            }
            m_qBuffer.AddView(this);
            ms_lstViews.Add(this);
        }

        /// <summary>
        /// While the extension is not active every view shows the editor's own caret; views opened
        /// meanwhile read the same switch.
        /// </summary>
        public static void EnableCarets(bool _bEnable)
        {
            ViEmuModule.s_bUseViEmuCaret = _bEnable;
            foreach (ViEmuView qView in ms_lstViews)
            {
                if (qView.Caret != null)
                {
                    qView.EnableCaretAdornment(_bEnable);
                }
            }
        }

        /// <summary>
        /// Kept apart because the caret needs WPF.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void EnableCaretAdornment(bool _bEnable)
        {
            Caret.EnableAdornment(_bEnable);
        }

        /// <summary>
        /// Kept apart from Initialize because the caret's drawing needs WPF.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void InitializeCaret()
        {
            Caret = new ViEmuCaret();
            Caret.Initialize(this);
        }

        /// <summary>
        /// The view that the editor made for this text view, made on first request.
        /// </summary>
        public static ViEmuView FromWpfView(IWpfTextView _qViewWPF)
        {
            return _qViewWPF.Properties.GetOrCreateSingletonProperty(typeof(ViEmuView), () =>
            {
                IVsEditorAdaptersFactoryService qAdapters = Hub.Get().GetEditorServices().GetEdAdaptersFactorySvc();
                IVsTextView qViewLegacy = (qAdapters != null) ? qAdapters.GetViewAdapter(_qViewWPF) : null;
                ViEmuView qView = new ViEmuView(ViEmuBuffer.FromTextBuffer(_qViewWPF.TextBuffer), _qViewWPF, qViewLegacy);
                qView.Initialize(_qViewWPF.Options);
                return qView;
            });
        }

        /// <summary>
        /// Hands the engine's caret position and selection to the editor.
        /// </summary>
        public void UpdateVSCursorAndSelection()
        {
            if (Caret != null)
            {
                UpdateVSCaretPos();
            }
            // Leaving a selection clears the editor's, so a view without a WPF view (the tests')
            // hands on only a selection.
            if (m_qViewWPF != null || Selection.HaveInternalSel())
            {
                Selection.UpdateVSSelection();
            }
        }

        /// <summary>
        /// Kept apart because the caret needs WPF.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void UpdateVSCaretPos()
        {
            Caret.UpdateVSCaretPos();
        }

        /// <summary>
        /// Expands the collapsed regions at the position so that the caret can show there.
        /// </summary>
        public void OpenFold(ViEmuPos _pos)
        {
            IOutliningManagerService qService = Hub.Get().GetEditorServices().GetOutliningMngSvc();
            IOutliningManager qManager = (qService != null) ? qService.GetOutliningManager(m_qViewWPF) : null;
            if (qManager != null)
            {
                SnapshotPoint point = Conversions.VirtualSnapshotPointFromPos(m_qViewWPF.TextSnapshot, _pos).Position;
                qManager.ExpandAll(new SnapshotSpan(point, 0), collapsed => true);
            }
        }

        public bool GetStale()
        {
            return m_bStale;
        }

        /// <summary>
        /// True when the editor's caret or selection moved outside the engine; with _bTakeOver the
        /// engine's caret and selection take them over.
        /// </summary>
        public bool CheckExternalChanges(bool _bTakeOver)
        {
            if (Caret.GetPosLC() == Caret.GetInternalPos() && Selection.AreInternalAndVsEqual())
            {
                return false;
            }
            if (_bTakeOver)
            {
                Caret.UpdateInternalPos();
                Selection.UpdateInternalSelection();
            }
            return true;
        }

        /// <summary>
        /// The view is closed: its parts are released and it leaves its buffer.
        /// </summary>
        public void Dispose()
        {
            if (!m_bStale)
            {
                m_bStale = true;
                if (Caret != null)
                {
                    Caret.Dispose();
                }
                if (KeyProcessor != null)
                {
                    KeyProcessor.Dispose();
                }
                Selection.Dispose();
                Search.Dispose();
                BufferOps.Dispose();
                m_qBuffer.RemoveView(this);
                ms_lstViews.Remove(this);
            }
        }
    }
}
