using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using System.Windows.Threading;
using System.Windows.Forms;
using nglib;

namespace VSHub
{

   ///<summary>
   /// Class to wrap ngviemu_caret
   ///</summary>
   /// <remarks>
   /// This class handles all interactions between the system caret and
   /// the Visual Studio caret, as well as the rendering of the caret in the
   /// display.
   /// </remarks>

   internal class ViEmuCaret : IDisposable
   {
      /// <summary>
      /// Owning view; null until Initialize succeeds, and most members dereference it without a
      /// check, so they must not be called before then.
      /// </summary>
      ViEmuView m_qView;

      // The internal caret position is used because, when running in WPF
      // mode, the view is not required to keep the caret position in
      // bounds.
      ViEmuPos m_internalPos;
      /// <summary>
      /// Set by IgnoreNextConsolidate and cleared by the very next Consolidate call whether or not
      /// that call was skipped, so it suppresses exactly one EnsureVisible.
      /// </summary>
      bool m_bIgnoreNextConsolidate;

      // Whether or not to unfold the fold at the next caret position set.
      bool m_bUnfoldNextPos;

      // Whether or not the ViEmu caret is enabled.
      bool m_bViemuCaretEnabled;

      // Whether or not our local window has Focus
      bool m_bHasFocus;

      // ViEmu caret type.
      ViCaretShape m_caretShape;

      // The width and height of the caret.
      double m_caretWidth;
      /// <summary>
      /// Final drawn size, derived in CalcCaretSize from the default size and the character under
      /// the caret.
      /// </summary>
      double m_caretHeight;
      double m_defaultCaretWidth;
      double m_defaultCaretHeight;
      /// <summary>
      /// Stays false until the view's FormattedLineSource exists; until then the fixed 6 by 12
      /// defaults set in Initialize are used.
      /// </summary>
      bool m_defaultSizeInitialized;

      // The caret blink state
      bool m_bBlinkState;
      /// <summary>
      /// Assigned nowhere in the shown code.
      /// </summary>
      bool m_bUpdateTimer;
      DispatcherTimer m_qBlinkTimer;
      /// <summary>
      /// Taken from the system caret blink time; a value of zero or less leaves the timer stopped,
      /// so the caret stays drawn or hidden instead of blinking.
      /// </summary>
      int m_iBlinkInterval;

      // For the blinking caret implementation...
      IAdornmentLayer m_qLayer;
      Brush m_caretBrush;
      Pen m_caretPen;
      /// <summary>
      /// Reused Image; each redraw swaps its Source rather than creating a new element.
      /// </summary>
      Image m_caretAdornment;
      // the number of active adornments: no more than 1
      int m_caretCount;

      /// <summary>
      /// Constructor
      /// </summary>

      public ViEmuCaret()
      {
         m_qView = null;
         m_caretAdornment = null;
         m_caretWidth = 0;
         m_caretHeight = 0;
         m_bBlinkState = false;
         m_bHasFocus = false;
         m_defaultSizeInitialized = false;
         m_bIgnoreNextConsolidate = false;
         m_bUnfoldNextPos = false;
      }

      /// <summary>
      /// Removes the handlers that AttachToView attached and stops the blink timer, so the view
      /// no longer holds or redraws a disposed caret.
      /// </summary>
      void ReleaseResources()
      {
         if (m_bViemuCaretEnabled)
            DetachFromView();
         m_qBlinkTimer.Stop();
      }

      /// <summary>
      /// Initialize the ViEmu module
      /// </summary>

      public bool Initialize(
                         ViEmuView _qView)
      {
         if (_qView == null)
            return false;

         m_qView = _qView;

         // The layer name must match the adornment layer definition exported for the view, or the
         // layer lookup fails.
         m_qLayer = _qView.ViewWPF.GetAdornmentLayer("ViEmuCaretAdornment");

         m_iBlinkInterval = SystemInformation.CaretBlinkTime;
         m_qBlinkTimer = new DispatcherTimer();
         m_qBlinkTimer.Tick += OnBlinkTimer;

         // The brush and pen must exist before AttachToView, because attaching draws the caret
         // immediately.
         this.CalcAndUpdateColor();

         if (ViEmuModule.s_bUseViEmuCaret && ViEmuModule.s_bCreateCaretInWpfView)
         {
            AttachToView();
         }

         // AttachToView sets focus to true unconditionally; this corrects that when the view
         // opened without focus, stopping the timer and removing the drawn caret.
         if (!m_qView.ViewWPF.HasAggregateFocus)
         {
            m_bHasFocus = false;
            m_bBlinkState = false;

            m_qBlinkTimer.Stop();
            UpdateCaret();
         }

         // If the size information hasn't been initialized now then
         // initialize to default values in case it's never actually initialized.
         // (Except for the font size, we'll just wait and hope it gets
         // initialized later).
         m_defaultCaretWidth = 6; // Simply a reasonable value. We cant get the true width easily.
         m_defaultCaretHeight = 12;

         // Runs after the fixed defaults so a ready formatter overrides them; if it is not ready,
         // later CalcCaretSize calls retry.
         TryInitializeDefaultSize();

         // Initial shape is vertical. If the stored shape already equals it, SetCaretType does
         // nothing and the size is calculated on the next redraw.
         this.SetCaretType(ViCaretShape.NGVIEMU_CARET_VERT);

         return true;
      }

      /// <summary>
      /// Get the caret position (line/column)
      /// </summary>
      public ViEmuPos GetPosLC()
      {
         if (m_qView != null && m_qView.ViewLegacy != null)
         {
            int iLine;
            int iColumn;

            // Line and column come from the legacy view and are cast to uint; failure maps to
            // NullPos.
            if (ErrorHandler.Succeeded(m_qView.ViewLegacy.GetCaretPos(out iLine, out iColumn)))
            {
               ViEmuPos qPos = new ViEmuPos((uint)iLine, (uint)iColumn);

               return qPos;
            }

            // NullPos is returned both when the call fails and when there is no legacy view, so
            // callers cannot tell the two apart.
            return ViEmuPos.NullPos;
         }

         return ViEmuPos.NullPos;
      }

      public CaretPosition GetPosWpf()
      {
         return WpfCaret().Position;
      }

      /// <summary>
      /// Set the caret position (line/column).
      /// </summary>
      public void SetPhysicalPosLC(ViEmuPos _pos)
      {
         // Uses TextSnapshot, which is buffer coordinates; SetVisualPosLC uses VisualSnapshot
         // instead, so the same line and column can land on different text when folds are
         // collapsed.
         VirtualSnapshotPoint point = Conversions.VirtualSnapshotPointFromPos(m_qView.ViewWPF.TextSnapshot, _pos);
         WpfCaret().MoveTo(point);
      }

      /// <summary>
      /// Set the caret position (line/column).
      /// </summary>

      public void SetVisualPosLC(ViEmuPos _pos)
      {
         VirtualSnapshotPoint point = Conversions.VirtualSnapshotPointFromPos(m_qView.ViewWPF.VisualSnapshot, _pos);
         WpfCaret().MoveTo(point);
         // Unlike the physical setter, this also scrolls the caret into view.
         WpfCaret().EnsureVisible();
      }

      /// <summary>
      /// Consolidate the caret position
      /// </summary>

      public void Consolidate()
      {
         if (!m_bIgnoreNextConsolidate)
         {
            WpfCaret().EnsureVisible();
         }
         // Cleared after the check, so one ignore request covers only one call.
         m_bIgnoreNextConsolidate = false;
      }

      public void IgnoreNextConsolidate()
      {
         m_bIgnoreNextConsolidate = true;
      }

      /// <summary>
      /// Unfold the fold the next time the caret position is set.
      /// </summary>

      public void UnfoldNextPositionSet()
      {
         m_bUnfoldNextPos = true;
      }

      /// <summary>
      /// Set the internal position of the caret.
      /// </summary>

      public void SetInternalPos(ViEmuPos _pos)
      {
         m_internalPos = _pos;
         // Redrawn at once so the adornment follows the new internal position when the selection
         // workaround path is active.
         this.UpdateCaret();
      }

      /// <summary>
      /// Retrieve the internal caret position
      /// </summary>
      public ViEmuPos GetInternalPos()
      {
         return (m_internalPos);
      }

      /// <summary>
      /// Update the VS caret with the internal position
      /// Called when switching back to the ViEmuSurround
      /// </summary>
      public void UpdateVSCaretPos()
      {
         // One-shot request set by UnfoldNextPositionSet; the fold must open before the move, or
         // the caret would land inside hidden text.
         if (m_bUnfoldNextPos)
         {
            // Ensure we can see the caret.
            m_qView.OpenFold(m_internalPos);
            m_bUnfoldNextPos = false;
         }

         // It is necessary to explicitly move the caret in virtual space since
         // the internal position of the caret could be different than what is
         // displayed on the screen (thanks to folding).
         SetPhysicalPosLC(m_internalPos);

         // Ensure the caret is visible
         Consolidate();
         // Redrawn after moving and scrolling so the adornment bounds come from the updated
         // layout.
         UpdateCaret();
      }

      /// <summary>
      /// Update the internal caret position with the VS caret position
      /// Called when switching to the ViEmuSurround
      /// </summary>
      public void UpdateInternalPos()
      {
         ViEmuPos qNewPos = GetPosLC();

         // Skips the redraw when nothing changed; NullPos from a failed read still replaces a
         // valid stored position.
         if (m_internalPos != qNewPos)
         {
            m_internalPos = qNewPos;

            UpdateCaret();
         }
      }

      /// <summary>
      /// Enable ViEmu caret
      /// </summary>
      /// <remarks>
      /// Attach/detach ViEmu caret from view.
      /// </remarks>

      public void EnableAdornment(
                          [MarshalAs(UnmanagedType.U1)]
                          bool _enable)
      {
         // Both module switches must also be on; otherwise even an enable request detaches, which
         // restores the editor's own caret.
         if (_enable && ViEmuModule.s_bCreateCaretInWpfView && ViEmuModule.s_bUseViEmuCaret)
         {
            // Enabled-flag guards keep handlers from being attached twice or removed when absent.
            if (!m_bViemuCaretEnabled)
               AttachToView();
         }
         else
         {
            if (m_bViemuCaretEnabled == true)
               DetachFromView();

         }
      }

      /// <summary>
      /// Set the caret shape
      /// </summary>

      public void SetCaretType(ViCaretShape caret)
      {
         // An unchanged shape returns early, so the Visual Assist check below only runs on shape
         // changes.
         if (caret != m_caretShape)
         {
            m_caretShape = caret;
            CalcCaretSize();

            // If the display currently has focus, then redraw the caret
            if (m_bHasFocus)
            {
               // Forces the visible phase so the new shape shows immediately instead of waiting
               // out a hidden blink phase.
               m_bBlinkState = true;
               UpdateCaret();
            }

            // Work around a VAssist problem: If VAssist is active, disable
            // the ViEmuSurround caret when in insert or overwrite mode
            if (Hub.Get().GetExtensionCompatibilitySystem() != null)
            {
               if (Hub.Get().GetExtensionCompatibilitySystem().IsVisualAssistPresent())
               {
                  // In text input mode the custom caret is detached and the editor caret is shown;
                  // any other mode re-attaches it.
                  this.EnableAdornment(Hub.Get().GetViMode() != ViMode.NGVIEMU_TEXT_INPUT);
               }
            }

         }
      }

      /// <summary>
      /// Retrieve a reference to the current caret object
      /// </summary>
      /// <returns>
      /// A reference to the current Caret object
      /// </returns>
      ITextCaret WpfCaret()
      {
         if (m_qView != null && m_qView.ViewWPF != null)
            return (m_qView.ViewWPF.Caret);
         // Callers dereference the result directly, so a missing view surfaces as an exception,
         // which most handlers catch and report.
         return (null);
      }

      /// <summary>
      /// Redraw the caret
      /// </summary>
      /// The caret position is based on the internal position. Please call
      /// SetInternalPos if the caret position has changed.

      void UpdateCaret()
      {
         // If we had previously drawn an adornment, remove it
         if (m_caretAdornment != null)
         {
            // Removes the previous frame first; every call redraws from scratch, including a call
            // that only hides the caret.
            m_qLayer.RemoveAdornment(m_caretAdornment);
            // Clamps the counter at zero after the removal.
            if (--m_caretCount != 0)
            {
               m_caretCount = 0;
            }
         }

         // When detached, the old adornment is removed and nothing is drawn, and the timer is not
         // restarted.
         if (m_bViemuCaretEnabled)
         {
            // No drawing on a stale view; the check also reads m_qView, which is null only before
            // Initialize.
            if (m_qView == null || !m_qView.GetStale())
            {
               // If the caret is in the blink-on state, draw the caret
               if (m_bBlinkState)
               {
                  try
                  {
                     // Recalculated on every visible frame, because width and height depend on the
                     // character currently under the caret.
                     CalcCaretSize();

                     SnapshotPoint caretPosition = new SnapshotPoint();

                     // While a WPF selection exists under this workaround setting, the caret is
                     // drawn at the internal position instead of the editor caret's position.
                     if (ViEmuModule.s_bUseMSBugWorkaround && m_qView.Selection.HaveWpfSel())
                     {
                        VirtualSnapshotPoint localPoint = Conversions.VirtualSnapshotPointFromPos(m_qView.ViewWPF.TextSnapshot, m_internalPos);
                        caretPosition = localPoint.Position;
                     }
                     else
                     {
                        CaretPosition currentPosition = m_qView.ViewWPF.Caret.Position;

                        caretPosition = currentPosition.BufferPosition;
                     }

                     // A position scrolled out of the formatted lines draws nothing, but the blink
                     // timer still restarts below.
                     if (m_qView.ViewWPF.TextViewLines.ContainsBufferPosition(caretPosition))
                     {
                        ITextViewLine line = m_qView.ViewWPF.TextViewLines.GetTextViewLineContainingBufferPosition(caretPosition);

                        TextBounds bounds = line.GetCharacterBounds(caretPosition);
                        // Top-aligned with the text, so the horizontal and underscore shapes cover
                        // the top part of the cell.
                        Rect caretRect = new Rect(bounds.Left, bounds.TextTop, this.m_caretWidth, this.m_caretHeight);

                        /* Work around the problem where a virtual space caret position is not correctly shown */
                        if (m_qView.ViewWPF.Caret.InVirtualSpace)
                        {
                           // In virtual space there is no character to measure, so the editor
                           // caret's own coordinates are used.
                           caretRect = new Rect(m_qView.ViewWPF.Caret.Left,
                                                  m_qView.ViewWPF.Caret.Top,
                                                  this.m_caretWidth,
                                                  this.m_caretHeight);
                        }

                        RectangleGeometry rect = new RectangleGeometry(caretRect);

                        GeometryDrawing drawing = new GeometryDrawing(m_caretBrush, m_caretPen, rect);
                        // Frozen so the drawing can be shared and is not change-tracked.
                        drawing.Freeze();

                        DrawingImage image = new DrawingImage(drawing);
                        image.Freeze();

                        if (m_caretAdornment == null)
                        {
                           m_caretAdornment = new Image();
                        }
                        m_caretAdornment.Source = image;

                        // Align the image with the top of the bounds of the text geometry
                        Canvas.SetLeft(m_caretAdornment, rect.Rect.Left);
                        Canvas.SetTop(m_caretAdornment, rect.Rect.Top);

                        // Owner-controlled, so the layer never removes it on layout; UpdateCaret
                        // removes it on each redraw.
                        m_qLayer.AddAdornment(AdornmentPositioningBehavior.OwnerControlled, null, null, m_caretAdornment, null);

                        // Clamps the counter to one, matching the single adornment that is now
                        // present.
                        if (++m_caretCount != 1)
                        {
                           /* Ensure only one adornment is active */
                           m_caretCount = 1;
                        }
                     }
                  }
                  catch (Exception qe)
                  {
                     ExceptionHandling.HandleException(qe);
                  }
               }

               // Only the focused view keeps blinking. Calling Start on a running timer restarts
               // it, so each redraw pushes the next toggle one full interval out.
               if (m_bHasFocus)
               {
                  int blinkInterval = m_iBlinkInterval;
                  if(blinkInterval > 0)
                  {
                     TimeSpan interval = TimeSpan.FromMilliseconds(blinkInterval);
                     m_qBlinkTimer.Interval = interval;
                     m_qBlinkTimer.Start();
                  }
               }
            }
         }
      }

      /// <summary>
      /// Blink timer called when the blink interval has expired
      /// </summary>

      void OnBlinkTimer(object s, EventArgs e)
      {
         try
         {
            // Toggles between the shown and hidden frames; each tick redraws and restarts the
            // timer.
            m_bBlinkState = m_bBlinkState ? false : true;
            UpdateCaret();
         }
         catch (Exception qe)
         {
            ExceptionHandling.HandleException(qe);
         }
      }

      void CaretPositionChanged(object sender, CaretPositionChangedEventArgs e)
      {
         try
         {
            if (m_bHasFocus)
            {
               // Movement resets to the visible phase so the caret never disappears while being
               // moved.
               m_bBlinkState = true;    // Ensure the caret is visible
               UpdateInternalPos();
               UpdateCaret();
            }
         }
         catch (Exception qe)
         {
            ExceptionHandling.HandleException(qe);
         }
      }

      // Handle the text layout changed
      void ViewLayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
      {

         try
         {
            if (m_bHasFocus)
            {
               // Layout changes such as scrolling or reformatting move the character bounds, so
               // the caret is redrawn visible in the new place.
               m_bBlinkState = true;    // Ensure the caret is visible
               UpdateCaret();
            }
         }
         catch (Exception qe)
         {
            ExceptionHandling.HandleException(qe);
         }
      }

      /// <summary>
      /// Window focus is lost
      /// </summary>

      void LostFocus(object sender, EventArgs e)
      {
         try
         {
            // The timer is stopped and the adornment is removed, so an unfocused view shows no
            // custom caret at all.
            m_bHasFocus = false;

            m_bBlinkState = false;     // Ensure the caret is NOT visible

            m_qBlinkTimer.Stop();
            UpdateCaret();
         }
         catch (Exception qe)
         {
            ExceptionHandling.HandleException(qe);
         }
      }

      void GotFocus(object sender, EventArgs e)
      {
         try
         {
            m_bHasFocus = true;

            m_bBlinkState = true;

            // The editor caret is hidden only while the custom caret is attached, so only one
            // caret is shown.
            if (m_bViemuCaretEnabled == true)
            {
               // Hide the Visual Studio caret
               WpfCaret().IsHidden = true;
            }

            // Always update the internal VS caret position
            UpdateInternalPos();

            // Focus may return after the mode changed elsewhere, so the shape is read again from
            // the current mode.
            SetCaretType(ViEmuModule.GetViCaretType(Hub.Get().GetViCore()));

            UpdateCaret();
         }
         catch (Exception qe)
         {
            ExceptionHandling.HandleException(qe);
         }
      }

      /// <summary>
      /// Attach ViEmu event handlers to the current view
      /// </summary>

      private void AttachToView()
      {
         // Start tracking caret movements
         try
         {
            // If one subscription throws, the catch leaves the earlier handlers attached while the
            // enabled flag stays false.
            WpfCaret().PositionChanged += CaretPositionChanged;

            m_qView.ViewWPF.LayoutChanged += ViewLayoutChanged;

            m_qView.ViewWPF.LostAggregateFocus += LostFocus;

            m_qView.ViewWPF.GotAggregateFocus += GotFocus;

            // Hides the editor caret so only the adornment is visible.
            WpfCaret().IsHidden = true;

            m_bViemuCaretEnabled = true;

            // Assumes focus; Initialize corrects this when the view does not actually have
            // aggregate focus.
            m_bHasFocus = true;

            UpdateCaret();
         }
         catch (Exception qe)
         {
            ExceptionHandling.HandleException(qe);
         }
      }

      /// <summary>
      /// Disable the ViEmu caret
      /// </summary>

      private void DetachFromView()
      {
         try
         {
            WpfCaret().PositionChanged -= CaretPositionChanged;
            m_qView.ViewWPF.LayoutChanged -= ViewLayoutChanged;
            m_qView.ViewWPF.LostAggregateFocus -= LostFocus;
            m_qView.ViewWPF.GotAggregateFocus -= GotFocus;
            // Shows the editor caret again. The last adornment is not removed here, and the
            // handlers that would redraw are now gone.
            WpfCaret().IsHidden = false;

            m_bViemuCaretEnabled = false;
         }
         catch (Exception qe)
         {
            ExceptionHandling.HandleException(qe);
         }
      }

      /// <summary>
      /// Calculate and update the caret color
      /// </summary>
      void CalcAndUpdateColor()
      {
         // Fallback used when the category or the Plain Text background cannot be read.
         uint caretColor = 0x80808080;  // A medium gray

         // Determine whether or not to derive the caret color from the text background
         String storeKey = "{A27B4E24-A735-4d1d-B8E7-9716E1E3D8E0}";   // Text Editor GUID
         IVsFontAndColorStorage fontAndColorStorage = Hub.Get().GetEditorServices().GetFontAndColorStorage();

         Guid fontsAndColorsKey = new Guid(storeKey);
         if (ErrorHandler.Succeeded(fontAndColorStorage.OpenCategory(ref fontsAndColorsKey, (uint)(__FCSTORAGEFLAGS.FCSF_LOADDEFAULTS | __FCSTORAGEFLAGS.FCSF_PROPAGATECHANGES | __FCSTORAGEFLAGS.FCSF_NOAUTOCOLORS))))
         {
            ColorableItemInfo[] items = new ColorableItemInfo[1];
            if (ErrorHandler.Succeeded(fontAndColorStorage.GetItem("Plain Text", items)) && items[0].bBackgroundValid != 0)
            {
               // Invert the background color
               caretColor = ~items[0].crBackground;
            }
            fontAndColorStorage.CloseCategory();
         }

         System.Drawing.Color drawingColor = System.Drawing.ColorTranslator.FromWin32((int)caretColor);
         // Fixed alpha of 128, half transparent, so the character under the caret stays readable.
         System.Windows.Media.Color mediaColor = System.Windows.Media.Color.FromArgb(128, drawingColor.R, drawingColor.G, drawingColor.B);

         m_caretBrush = new SolidColorBrush(mediaColor);
         m_caretBrush.Freeze();

         // A zero-width pen, so only the fill is drawn.
         m_caretPen = new Pen(m_caretBrush, 0);
         m_caretPen.Freeze();
      }

      /// <summary>
      /// Calculate the caret size based on the current caret type
      /// and the current text size
      /// </summary>

      void CalcCaretSize()
      {
         // Make sure we have the correct default size information
         TryInitializeDefaultSize();

         double defaultCaretWidth = this.m_defaultCaretWidth;
         double defaultCaretHeight = this.m_defaultCaretHeight;

         // Size comes from the editor caret's buffer position, even when UpdateCaret draws at the
         // internal position.
         CaretPosition pos = WpfCaret().Position;
         SnapshotPoint point = pos.BufferPosition;

         // find the text bounds of the current character cell
         ITextViewLine containingTextLine = null;
         try
         {
            if(m_qView != null && m_qView.ViewWPF != null && m_qView.ViewWPF.TextViewLines != null)
            {
               // Reading the line can throw while layout is in progress; a failure just keeps the
               // default size.
               containingTextLine = WpfCaret().ContainingTextViewLine;
            }
         }
         catch (Exception)
         {
         }

         if (containingTextLine != null && containingTextLine.IsValid)
         {
            // At the end of the buffer there is no character, so only the line height is used.
            if (point.Position < m_qView.ViewWPF.TextSnapshot.Length)
            {
               TextBounds bounds = containingTextLine.GetCharacterBounds(point);

               defaultCaretHeight = bounds.Height;

               // A tab's bounds span the whole tab stop, so the cell width is kept instead.
               if (point.GetChar() != '\t') /* if it's a tab, we'll keep the existing width */
               {
                  SnapshotPoint end = containingTextLine.End;

                  // At the line end the line break has no useful width, so the column width is
                  // kept.
                  if (point.Position != end)
                  {
                     defaultCaretWidth = bounds.Width;
                  }
               }
            }
            else
            {
               defaultCaretHeight = containingTextLine.Height;
            }
         }

         switch (m_caretShape)
         {
         case ViCaretShape.NGVIEMU_CARET_HORZ:
            // Character width, half the height
            this.m_caretWidth = defaultCaretWidth;
            // Example: a 16 pixel line gives an 8 pixel tall caret.
            this.m_caretHeight = defaultCaretHeight * 0.5;
            break;

         case ViCaretShape.NGVIEMU_CARET_VERT:
            // Full character cell
            this.m_caretWidth = defaultCaretWidth;
            this.m_caretHeight = defaultCaretHeight;
            break;

         case ViCaretShape.NGVIEMU_CARET_UNDERSCORE:
            this.m_caretWidth = defaultCaretWidth;
            // Example: a 16 pixel line gives a 12 pixel tall caret.
            this.m_caretHeight = defaultCaretHeight * 3.0 * 0.25;         // 3/4 the height
            break;

         case ViCaretShape.NGVIEMU_CARET_BLOCK:
         default:
            // Caret is just 2 pixels wide
            this.m_caretWidth = 2;
            this.m_caretHeight = defaultCaretHeight;
            break;
         }
      }

      void TryInitializeDefaultSize()
      {
         // If the size information hasn't been initialized then
         // Make another attempt to initialize the correct default size
         if (!this.m_defaultSizeInitialized)
         {
            IFormattedLineSource formatter = this.m_qView.ViewWPF.FormattedLineSource;
            if (formatter != null)
            {
               // One column width and one line height give a character cell when measuring the
               // caret position fails.
               this.m_defaultCaretWidth = formatter.ColumnWidth;
               this.m_defaultCaretHeight = formatter.LineHeight;
               this.m_defaultSizeInitialized = true;
            }
         }
      }

      #region IDisposable Members

      protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
      {
         if (disposing)
         {
            this.ReleaseResources();
         }
      }

      /// <summary>
      /// Frees the resources allocated by this object
      /// </summary>
      public void Dispose()
      {
         this.Dispose(true);
         GC.SuppressFinalize(this);
      }
      #endregion
   }
}
