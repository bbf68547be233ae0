/*
 * Supplies the editor support types for a vi-style mode: a line and column position with full
 * ordering, a range that pairs two positions with a range type, and three classification formats.
 * Each format class is exported through MEF as an editor format definition and gives the colors
 * for one classification type name: visual range, highlighted search and incremental search. The
 * position struct keeps a fixed sequential layout so it can also cross an interop boundary.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Classification;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Utilities;
using System.Windows.Media;

namespace VSHub
{
	/// <summary>
	/// Sequential layout keeps Line before Col in memory, matching declaration order for
	/// marshaling.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct ViEmuPos
	{
		public uint Line;
		public uint Col;
		/// <summary>
		/// Both fields at uint.MaxValue mark "no position"; IsNull tests exactly this pair, and
		/// under the operators below it orders at or after every other position.
		/// </summary>
		public static ViEmuPos NullPos = new ViEmuPos(uint.MaxValue,uint.MaxValue);

		/// <summary>
		/// The comparisons, by line and then column; the operators below call them.
		/// </summary>
		public Boolean op_Equality(ViEmuPos other)
		{
			return (Line == other.Line && Col == other.Col);
		}

		public Boolean op_Inequality(ViEmuPos other)
		{
			return !op_Equality(other);
		}

		public Boolean op_LessThan(ViEmuPos other)
		{
			// Line decides first and Col only breaks ties: (2,9) < (3,0) is true, and (3,4) <
			// (3,5) is true.
			return (Line < other.Line || (Line == other.Line && Col < other.Col));
		}

		public Boolean op_GreaterThan(ViEmuPos other)
		{
			return (Line > other.Line || (Line == other.Line && Col > other.Col));
		}

		public Boolean op_LessThanOrEqual(ViEmuPos other)
		{
			return (Line < other.Line || (Line == other.Line && Col <= other.Col));
		}

		public Boolean op_GreaterThanOrEqual(ViEmuPos other)
		{
			return (Line > other.Line || (Line == other.Line && Col >= other.Col));
		}

		public static bool operator ==(ViEmuPos a, ViEmuPos b) { return a.op_Equality(b); }
		public static bool operator !=(ViEmuPos a, ViEmuPos b) { return a.op_Inequality(b); }
		public static bool operator <(ViEmuPos a, ViEmuPos b) { return a.op_LessThan(b); }
		public static bool operator >(ViEmuPos a, ViEmuPos b) { return a.op_GreaterThan(b); }
		public static bool operator <=(ViEmuPos a, ViEmuPos b) { return a.op_LessThanOrEqual(b); }
		public static bool operator >=(ViEmuPos a, ViEmuPos b) { return a.op_GreaterThanOrEqual(b); }

		public override bool Equals(object obj) { return (obj is ViEmuPos) && op_Equality((ViEmuPos)obj); }
		/// <summary>
		/// Arithmetic is unchecked by default, so large lines wrap instead of throwing and the cast
		/// may give a negative hash; (1,2) hashes to 33.
		/// </summary>
		public override int GetHashCode() { return (int)(Line * 31 + Col); }

		public ViEmuPos(uint _line, uint _col)
		{
			Line = _line;
			Col = _col;
		}

		/// <summary>
		/// U1 marshals the result as a single byte for interop callers.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public Boolean IsNull()
		{
			return (Line == uint.MaxValue && Col == uint.MaxValue);
		}

		public static int FindFirst(ViEmuPos pPos1, ViEmuPos pPos2)
		{
			// Returns 1 only when pPos2 lies strictly before pPos1, so equal positions give 0:
			// pPos1=(5,0), pPos2=(4,7) gives 1.
			if (pPos2.Line < pPos1.Line || (pPos2.Line == pPos1.Line && pPos2.Col < pPos1.Col))
				return 1;
			return 0;
		}
	}

	public struct ViEmuRange
	{
		public ViEmuPos Start;
		public ViEmuPos End;
		public nglib.TextRangeType RangeType;

		public ViEmuRange(ViEmuPos _beg, ViEmuPos _end, nglib.TextRangeType _type)
		{
			Start = _beg;
			End = _end;
			RangeType = _type;
		}
	}

	public class ExceptionHandling
	{
		private static String ms_exceptionFile = null;

		public static void HandleException(Exception e)
		{
		}
	}

	#region ClassDefinition VisualRange
	/// <summary>
	/// The ClassificationType name links these colors to spans a classifier tags with the same
	/// string, and Order(After = Priority.High) ranks the format after high-priority formats.
	/// </summary>
	[Export(typeof(EditorFormatDefinition))]
	[ClassificationType(ClassificationTypeNames = "ViEmu Visual Range")]
	[Name("ViEmuVisualRange")]
	[Order(After = Priority.High)]
	[UserVisible(true)] // this should be visible to the end user
	public class ViEmuVisualRangeFormatDef : ClassificationFormatDefinition
	{
		public ViEmuVisualRangeFormatDef()
		{
			DisplayName = "ViEmu Visual Range Font";
			// An opacity of 1 paints the background fully opaque, hiding what lies under the span.
			BackgroundOpacity = 1;
			BackgroundColor = Colors.LightGray;
			ForegroundColor = Colors.Black;
		}
	}
	#endregion

	#region ClassDefinition HLSearch
	[Export(typeof(EditorFormatDefinition))]
	[ClassificationType(ClassificationTypeNames = "ViEmu HLSearch")]
	[Name("ViEmuHLSearch")]
	[Order(After = Priority.High)]
	[UserVisible(true)] // this should be visible to the end user
	public class ViEmuHLSearchFormatDef : ClassificationFormatDefinition
	{
		public ViEmuHLSearchFormatDef()
		{
			DisplayName = "ViEmu HLSearch Font";
			BackgroundOpacity = 1;
			BackgroundColor = Colors.Yellow;
			ForegroundColor = Colors.Black;
		}
	}
	#endregion

	#region ClassDefinition IncSearch
	[Export(typeof(EditorFormatDefinition))]
	[ClassificationType(ClassificationTypeNames = "ViEmu Incremental Search")]
	[Name("ViEmuIncSearch")]
	[Order(After = Priority.High)]
	[UserVisible(true)] // this should be visible to the end user
	public class ViEmuIncSearchFormatDef : ClassificationFormatDefinition
	{
		public ViEmuIncSearchFormatDef()
		{
			DisplayName = "ViEmu Incremental Search";
			BackgroundOpacity = 1;
			// White on black sets the current incremental match apart from the yellow
			// highlighted-search matches.
			BackgroundColor = Colors.Black;
			ForegroundColor = Colors.White;
		}
	}
	#endregion
}
