using Microsoft.VisualStudio.TextManager.Interop;

namespace VSHub
{
    // structure
    struct VSS_TSplitStatus
    {
        public IVsCodeWindow srpCodeWindow; // pointer to the interface of the code window object.
        public IVsTextView srpPrimaryView; // pointer to the interface of the object representing the primary view.
        /// <summary>
        /// Null when the window is not split.
        /// </summary>
        public IVsTextView srpSecondaryView; // pointer to the interface of  the object representing the secondary view. If this parameter is a value of zero, the primary view is not split.
        /// <summary>
        /// The focused pane, which acts as the destination of a split.
        /// </summary>
        public IVsTextView pCurrentView; // View/pane that has focus (treated as a ddestination view during the split)
        /// <summary>
        /// The pane without focus, which acts as the source of a split.
        /// </summary>
        public IVsTextView pOtherView; // View/pane that doesn't have focus (treated as a source of the split)
        public bool bSplit; // non-zero if the view is split
    }
}
