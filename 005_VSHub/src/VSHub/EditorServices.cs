/*
 * Gives code that is not itself composed by MEF access to Visual Studio shell services and MEF
 * editor services. The shell getters query the global service provider on every call and cast
 * whatever it returns. The editor services live in the [Import] fields, which stay null until
 * RetrieveServices asks the component model to satisfy this object's imports. Most editor getters,
 * and GetFilePath, trigger that retrieval on first use. The two adapter helpers only read their
 * field.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Outlining;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text.Adornments;
using Microsoft.VisualStudio.Text.Tagging;
using EnvDTE;

namespace VSHub
{
  public class EditorServices
  {
    IVsLinkedUndoTransactionManager m_srqLinkedUndoManager;
    DTE m_srqDTE;
    IVsTextManager m_srqTextManager;
    ILocalRegistry2 m_srqLR2;
    IVsStatusbar m_srqStatusBar;
    IVsOutputWindow m_srqOutputWindow;
    IVsCommandWindow m_srqCommandWindow;
    IVsFontAndColorStorage m_srqFontAndColorStorage;
    OleMenuCommandService m_srqMenuCommandService;
    IVsActivityLog m_srqActivityLog;
    /// <summary>
    /// These fields are filled only by SatisfyImportsOnce in RetrieveServices, and each stays null
    /// until that call succeeds.
    /// </summary>
    [Import]ITextDocumentFactoryService  m_TextDocFctSvc;
    [Import]ITextEditorFactoryService m_TextEdFactSvc;
    [Import]IVsEditorAdaptersFactoryService m_EdAdaptersFctSvc;
    [Import]IContentTypeRegistryService m_ContentTypeRS;
    [Import]IClassificationTypeRegistryService m_ClassificationTypeRS;
    [Import]IOutliningManagerService m_OutliningMngSvc;
    [Import]ITextMarkerProviderFactory m_TextMarkerPF;
    [Import]IViewTagAggregatorFactoryService m_ViewTagAggregatorFS;
    [Import]IEditorFormatMapService m_qEdFmtMapSvc;
    [Import]ICompletionBroker m_qCompletionBroker;


    /// <summary>
    /// Becomes true only after retrieval finishes without throwing, so a failed attempt is retried
    /// by the next getter that checks it.
    /// </summary>
    bool m_bServicesRetrieved;

    public EditorServices()
    {
      m_TextDocFctSvc = null;
      m_TextEdFactSvc = null;
      m_EdAdaptersFctSvc = null;
      m_ContentTypeRS = null;
      m_ClassificationTypeRS = null;
      m_OutliningMngSvc = null;
      m_TextMarkerPF = null;
      m_ViewTagAggregatorFS = null;
      m_qEdFmtMapSvc = null;
      m_qCompletionBroker = null;

      m_bServicesRetrieved = false;
    }


    /// <summary>
    /// Delegates with the view's underlying buffer, so every view of one buffer reports the same
    /// path.
    /// </summary>
    public bool GetFilePath( ITextView text_view , ref string filepath)
    {
      return GetFilePath(text_view.TextBuffer, ref filepath);
    }

    /// <summary>
    /// Returns false and leaves filepath untouched when the document service is unavailable or the
    /// buffer has no associated text document. On success filepath is overwritten with the
    /// document's path.
    /// </summary>
    public bool GetFilePath( ITextBuffer text_buffer , ref string filepath)
    {
      ITextDocumentFactoryService tdfs;
      ITextDocument doc = null;
      if (!m_bServicesRetrieved)
        RetrieveServices();

      tdfs = m_TextDocFctSvc;

      if (tdfs == null)
        return false;

      doc = null;
      if (!tdfs.TryGetTextDocument(text_buffer, out doc))
        return false;

      filepath = doc.FilePath;
      return true;
    }

    /// <summary>
    /// Reads m_EdAdaptersFctSvc directly without calling RetrieveServices, so this returns null
    /// until a getter such as GetEdAdaptersFactorySvc or GetFilePath has run retrieval.
    /// </summary>
    public IWpfTextView GetWpfTextView(IVsTextView viewAdapter)
    {
      IVsEditorAdaptersFactoryService adapsFctSvc = m_EdAdaptersFctSvc;

      if (adapsFctSvc == null)
        return null;

      return adapsFctSvc.GetWpfTextView(viewAdapter);
    }

    /// <summary>
    /// Has the same dependency on earlier retrieval as GetWpfTextView, and maps an editor view back
    /// to its IVsTextView adapter.
    /// </summary>
    public IVsTextView GetViewAdapter(ITextView textView)
    {
      IVsEditorAdaptersFactoryService adapsFctSvc = m_EdAdaptersFctSvc;
      
      if (adapsFctSvc == null)
        return null;

      return adapsFctSvc.GetViewAdapter(textView);
    }

    /// <summary>
    /// Each shell getter below does a fresh lookup per call instead of caching. A null result
    /// passes through the cast, while an object of another type makes the cast throw.
    /// </summary>
    public IVsLinkedUndoTransactionManager GetLinkedUndoManager()
    {
      return (IVsLinkedUndoTransactionManager)Package.GetGlobalService(typeof(SVsLinkedUndoTransactionManager));
    }

    public DTE GetDTE()
    {
      return (DTE)Package.GetGlobalService(typeof(DTE));
    }

    public ILocalRegistry2 GetLocalRegistry2()
    {
      return (ILocalRegistry2)Package.GetGlobalService(typeof(SLocalRegistry));
    }

    public IVsStatusbar GetVsStatusBar()
    {
      return (IVsStatusbar)Package.GetGlobalService(typeof(SVsStatusbar));
    }

    public IVsOutputWindow GetVSOutputWindow()
    {
      return (IVsOutputWindow)Package.GetGlobalService(typeof(SVsOutputWindow));
    }

    public IVsCommandWindow GetVSCommandWindow()
    {
      return (IVsCommandWindow)Package.GetGlobalService(typeof(SVsCommandWindow));
    }

    public IVsTextManager GetTextManager()
    {
      return (IVsTextManager)Package.GetGlobalService(typeof(SVsTextManager));
    }

    public IVsFontAndColorStorage GetFontAndColorStorage()
    {
      return (IVsFontAndColorStorage)Package.GetGlobalService(typeof(SVsFontAndColorStorage));
    }

    public IVsActivityLog GetActivityLog()
    {
      return (IVsActivityLog)Package.GetGlobalService(typeof(SVsActivityLog));
    }


    /// <summary>
    /// The editor getters share one pattern: trigger retrieval on first use, then return the
    /// imported field. The field may still be null if composition threw or the component model was
    /// missing.
    /// </summary>
    public ITextDocumentFactoryService GetTextDocFactorySvc()
    {
      if (!m_bServicesRetrieved)
        RetrieveServices();

      return m_TextDocFctSvc;
    }

    public ITextEditorFactoryService GetTextEdFactorySvc()
    {
      if (!m_bServicesRetrieved)
        RetrieveServices();

      return m_TextEdFactSvc;
    }

    public IVsEditorAdaptersFactoryService GetEdAdaptersFactorySvc()
    {
      if (!m_bServicesRetrieved)
        RetrieveServices();

      return m_EdAdaptersFctSvc;
    }

    public IContentTypeRegistryService GetContentTypeRegSvc()
    {
      if (!m_bServicesRetrieved)
        RetrieveServices();

      return m_ContentTypeRS;
    }

    public IClassificationTypeRegistryService GetClassificationTypeRegSvc()
    {
      if (!m_bServicesRetrieved)
        RetrieveServices();

      return m_ClassificationTypeRS;
    }

    public IOutliningManagerService GetOutliningMngSvc()
    {
      if (!m_bServicesRetrieved)
        RetrieveServices();

      return m_OutliningMngSvc;
    }

    public ITextMarkerProviderFactory GetTextMarkerPF()
    {
      if (!m_bServicesRetrieved)
        RetrieveServices();

      return m_TextMarkerPF;
    }

    public IViewTagAggregatorFactoryService GetViewTagAggregatorFS()
    {
      if (!m_bServicesRetrieved)
        RetrieveServices();

      return m_ViewTagAggregatorFS;
    }

    public IEditorFormatMapService GetEdFormatMapSvc()
    {
      if (!m_bServicesRetrieved)
        RetrieveServices();

      return m_qEdFmtMapSvc;
    }

    public ICompletionBroker GetCompletionBroker()
    {
      if (!m_bServicesRetrieved)
        RetrieveServices();

      return m_qCompletionBroker;
    }


    /// <summary>
    /// Re-checks the flag, so a direct call after a successful retrieval does nothing.
    /// </summary>
    void RetrieveServices()
    {
      if (!m_bServicesRetrieved)
      {
        try
        {
          IComponentModel ibCmpMdlSvc = (IComponentModel)Package.GetGlobalService(typeof(SComponentModel));
          // When the component model service is missing, the imports stay null but the flag below
          // is still set, so retrieval is not attempted again.
          if (ibCmpMdlSvc != null)
            AttributedModelServices.SatisfyImportsOnce(ibCmpMdlSvc.DefaultCompositionService, this);

          m_bServicesRetrieved = true;
        }
        catch (Exception e)
        {
          // Any exception from composition ends here, leaving the flag false so a later getter
          // tries again.
          e.ToString();
        }
      }

    }

  }
}
