/*
 * Declares editor marker formats that MEF discovers through their EditorFormatDefinition exports.
 * One is a hidden selection marker with a translucent dark gray fill and a thin light gray border,
 * used by ViEmuSelectionTag. The other is a user-visible range format listed under its display
 * name.
 */
using System.Windows.Media;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Tagging;

namespace VSHub
{
  [Export(typeof(EditorFormatDefinition))]
  [Name("MarkerFormatDefinition/ViEmuSelectionFormatDefinition")]
  [UserVisible(false)]
  internal class ViEmuSelectionFormatDefinition : MarkerFormatDefinition
  {
    public ViEmuSelectionFormatDefinition()
    {
      this.Fill = Brushes.DarkGray.Clone();
      this.Fill.Opacity = 0.25;
      this.Border = new Pen(Brushes.LightGray, 0.20d);
      this.ZOrder = 5;
    }
  }

  public class ViEmuSelectionTag: TextMarkerTag
  {
    /// <summary>
    /// This base name must equal the Name export above for the marker to pick up that format.
    /// </summary>
    public ViEmuSelectionTag()
      : base("MarkerFormatDefinition/ViEmuSelectionFormatDefinition")

    {
    }
  }

  [Export(typeof(EditorFormatDefinition))]
  [Name("PublicViEmuRange")]
  [UserVisible(true)]
  internal class ViEmuRangeFormatDef : MarkerFormatDefinition
  {
    public ViEmuRangeFormatDef()
    {
      this.BackgroundColor = Colors.DarkGray;
      this.ForegroundColor = Colors.LightGray;
      this.DisplayName = "ViEmu Visual Range Adornment";
      this.ZOrder = 5;
    }
  }
}
