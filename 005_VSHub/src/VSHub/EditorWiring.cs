using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;

namespace VSHub
{
    // Every part below waits for the package to have initialised the Hub: before that there are
    // no editor services, preferences or engine to work with.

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
            if (!Module1.g_HubExists)
            {
                return;
            }
            try
            {
                ViEmuView qView = ViEmuView.FromWpfView(textView);
                // Made now, since the selection asks the key processor about every selection
                // change, including those before the editor asks for key processors.
                ViEmuKeyProcessorProvider.ProcessorFor(qView);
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
            if (!Module1.g_HubExists)
            {
                return null;
            }
            return ProcessorFor(ViEmuView.FromWpfView(wpfTextView));
        }

        /// <summary>
        /// The view's one key processor, made and initialised on first request.
        /// </summary>
        internal static ViEmuKeyProcessor ProcessorFor(ViEmuView _qView)
        {
            if (_qView.KeyProcessor == null)
            {
                ViEmuKeyProcessor qProcessor = new ViEmuKeyProcessor();
                qProcessor.Initialize(_qView);
                _qView.KeyProcessor = qProcessor;
            }
            return _qView.KeyProcessor;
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
            if (!Module1.g_HubExists)
            {
                return null;
            }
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
            return ViEmuViewTaggers.GetOrCreate(textView, buffer, () => new ViEmuHLSearchTagger(buffer),
                (qView, qTagger) => qView.Search.AddHLSearchMarker(qTagger)) as ITagger<T>;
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
            return ViEmuViewTaggers.GetOrCreate(textView, buffer, () => new ViEmuSelectionTagger(buffer),
                (qView, qTagger) => qView.Selection.AddSelectionMarker(qTagger)) as ITagger<T>;
        }
    }

    internal static class ViEmuViewTaggers
    {
        /// <summary>
        /// One tagger of a kind for the view's own buffer, made on first request and handed to the
        /// part of the ViEmuView that fills it.
        /// </summary>
        public static TTagger GetOrCreate<TTagger>(ITextView _qTextView, ITextBuffer _qBuffer, Func<TTagger> _fnMake, Action<ViEmuView, TTagger> _fnHandOn)
            where TTagger : class
        {
            IWpfTextView qViewWPF = _qTextView as IWpfTextView;
            if (!Module1.g_HubExists || qViewWPF == null || _qBuffer != _qTextView.TextBuffer)
            {
                return null;
            }
            return qViewWPF.Properties.GetOrCreateSingletonProperty(typeof(TTagger), () =>
            {
                TTagger qTagger = _fnMake();
                _fnHandOn(ViEmuView.FromWpfView(qViewWPF), qTagger);
                return qTagger;
            });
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
