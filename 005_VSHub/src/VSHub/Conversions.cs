/*
 * Converts positions between the editor's snapshot points and the line/column pairs held in
 * ViEmuPos, in both directions. The ViEmuPos overload unpacks the pair and forwards it to the
 * line/column overload, which clamps out-of-range input instead of throwing.
 */
using Microsoft.VisualStudio.Text;

namespace VSHub
{
    class Conversions
    {
        /**
         * Get VSIntellisense's VirtualSnapshotPoint constructed from a ViEmu
         * line, col. position code.
         */
        public static VirtualSnapshotPoint VirtualSnapshotPointFromPos(
            ITextSnapshot qSnapshot, uint line, uint col)
        {
            VirtualSnapshotPoint vLoc;
            uint iLen;
            if (line >= (iLen = (uint)qSnapshot.LineCount))
            {
                vLoc = new VirtualSnapshotPoint(qSnapshot.GetLineFromLineNumber(0), 0);
            }
            else
            {
                ITextSnapshotLine qLine = qSnapshot.GetLineFromLineNumber((int)line);
                // uint.MaxValue works as an "end of line" marker for the column.
                if (col == uint.MaxValue)
                {
                    col = (uint)qLine.Length;
                }
                // A column past the line's end but still inside the snapshot is kept, so it
                // becomes virtual space. For example, with a line starting at 90, length 5 and
                // snapshot length 100, column 8 gives 3 virtual spaces, while column 20 (110 >
                // 100) is clamped to 5.
                if (qLine.Start.Position + (int)col > qSnapshot.Length)
                {
                    col = (uint)qLine.Length;
                }
                vLoc = new VirtualSnapshotPoint(qLine, (int)col);
            }
            return vLoc;
        }

        /**
         * Get VSIntellisense's VirtualSnapshotPoint constructed from a ViEmu
         * pos. code.
         */
        public static VirtualSnapshotPoint VirtualSnapshotPointFromPos(
            ITextSnapshot qSnapshot, ViEmuPos pos)
        {
            return VirtualSnapshotPointFromPos(qSnapshot, pos.Line, pos.Col);
        }

        /**
         * Get ViEmu pos. code for a VIntellisense's SnapshotPoint.
         */
        public static ViEmuPos ViEmuPosFromSnapshotPoint(SnapshotPoint point)
        {
                   SnapshotPoint v;
            ViEmuPos pos = new ViEmuPos(0,0);

            // The column is the character offset from the containing line's start, so no virtual
            // space is reported.
            pos.Line = (uint)point.GetContainingLine().LineNumber;
              v = point.GetContainingLine().Start;
            pos.Col  = (uint)(point - v);
            
            return pos;
        }
    }
}
