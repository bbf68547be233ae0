using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;

namespace VSHub
{
    /// <summary>
    /// Makes the ViEmuView of every editable text view and disposes it when the view closes.
    /// </summary>
    [Export(typeof(IWpfTextViewCreationListener))]
    [ContentType("text")]
    [TextViewRole(PredefinedTextViewRoles.Editable)]
    internal sealed class ViEmuViewCreationListener : IWpfTextViewCreationListener
    {
        public void TextViewCreated(IWpfTextView textView)
        {
            try
            {
                ViEmuView qView = ViEmuView.FromWpfView(textView);
                textView.Closed += (s, e) =>
                {
                    qView.Dispose();
                    textView.Properties.RemoveProperty(typeof(ViEmuView));
                };
            }
            catch (Exception e)
            {
                ExceptionHandling.HandleException(e);
            }
        }
    }

    /// <summary>
    /// Hands the editor the key processor of each view's ViEmuView.
    /// </summary>
    [Export(typeof(IKeyProcessorProvider))]
    [Name("ViEmuKeyProcessor")]
    [Order(Before = "default")]
    [ContentType("text")]
    [TextViewRole(PredefinedTextViewRoles.Editable)]
    internal sealed class ViEmuKeyProcessorProvider : IKeyProcessorProvider
    {
        public KeyProcessor GetAssociatedProcessor(IWpfTextView wpfTextView)
        {
            ViEmuView qView = ViEmuView.FromWpfView(wpfTextView);
            if (qView.KeyProcessor == null)
            {
                ViEmuKeyProcessor qProcessor = new ViEmuKeyProcessor();
                qProcessor.Initialize(qView);
                qView.KeyProcessor = qProcessor;
            }
            return qView.KeyProcessor;
        }
    }

    /// <summary>
    /// One ViEmuClassifier a text buffer, added to the classifiers of its ViEmuBuffer.
    /// </summary>
    [Export(typeof(IClassifierProvider))]
    [ContentType("text")]
    internal sealed class ViEmuClassifierProvider : IClassifierProvider
    {
        [Import]
        IClassificationTypeRegistryService m_qClassificationRegistry = null;

        public IClassifier GetClassifier(ITextBuffer textBuffer)
        {
            return textBuffer.Properties.GetOrCreateSingletonProperty(typeof(ViEmuClassifier), () =>
            {
                ViEmuClassifier qClassifier = new ViEmuClassifier(textBuffer, m_qClassificationRegistry);
                ViEmuBuffer.FromTextBuffer(textBuffer).GetClassifiers().Add(qClassifier);
                return qClassifier;
            });
        }
    }

    /// <summary>
    /// The hlsearch tagger of a view, handed to its search.
    /// </summary>
    [Export(typeof(IViewTaggerProvider))]
    [ContentType("text")]
    [TagType(typeof(TextMarkerTag))]
    [TextViewRole(PredefinedTextViewRoles.Editable)]
    internal sealed class ViEmuHLSearchTaggerProvider : IViewTaggerProvider
    {
        public ITagger<T> CreateTagger<T>(ITextView textView, ITextBuffer buffer) where T : ITag
        {
            IWpfTextView qViewWPF = textView as IWpfTextView;
            if (qViewWPF == null || buffer != textView.TextBuffer)
            {
                return null;
            }
            return qViewWPF.Properties.GetOrCreateSingletonProperty(typeof(ViEmuHLSearchTagger), () =>
            {
                ViEmuHLSearchTagger qTagger = new ViEmuHLSearchTagger(buffer);
                ViEmuView.FromWpfView(qViewWPF).Search.AddHLSearchMarker(qTagger);
                return qTagger;
            }) as ITagger<T>;
        }
    }

    /// <summary>
    /// The selection tagger of a view, handed to its selection.
    /// </summary>
    [Export(typeof(IViewTaggerProvider))]
    [ContentType("text")]
    [TagType(typeof(ViEmuSelectionTag))]
    [TextViewRole(PredefinedTextViewRoles.Editable)]
    internal sealed class ViEmuSelectionTaggerProvider : IViewTaggerProvider
    {
        public ITagger<T> CreateTagger<T>(ITextView textView, ITextBuffer buffer) where T : ITag
        {
            IWpfTextView qViewWPF = textView as IWpfTextView;
            if (qViewWPF == null || buffer != textView.TextBuffer)
            {
                return null;
            }
            return qViewWPF.Properties.GetOrCreateSingletonProperty(typeof(ViEmuSelectionTagger), () =>
            {
                ViEmuSelectionTagger qTagger = new ViEmuSelectionTagger(buffer);
                ViEmuView.FromWpfView(qViewWPF).Selection.AddSelectionMarker(qTagger);
                return qTagger;
            }) as ITagger<T>;
        }
    }

    /// <summary>
    /// The classification types whose formats Classification_VSHub.cs defines, and the layer the
    /// caret is drawn in.
    /// </summary>
    internal static class ViEmuEditorDefinitions
    {
        [Export]
        [Name("ViEmu Visual Range")]
        internal static ClassificationTypeDefinition ms_qVisualRangeType = null;

        [Export]
        [Name("ViEmu HLSearch")]
        internal static ClassificationTypeDefinition ms_qHLSearchType = null;

        [Export]
        [Name("ViEmu Incremental Search")]
        internal static ClassificationTypeDefinition ms_qIncSearchType = null;

        [Export(typeof(AdornmentLayerDefinition))]
        [Name("ViEmuCaretAdornment")]
        [Order(After = PredefinedAdornmentLayers.Selection, Before = PredefinedAdornmentLayers.Text)]
        internal static AdornmentLayerDefinition ms_qCaretLayer = null;
    }
}
