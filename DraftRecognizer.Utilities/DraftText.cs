/*
 * Lays a text string out as a list of baseline pieces running from iP0 to iP1, with a height equal
 * to the distance from iP1 to iP2. Each ';'-separated entry of iIndices may carry a width after a
 * comma. An entry without one counts as 50, and any width over 150 splits the baseline into a new
 * piece. Orientation checks read the first piece's angle, Rotate turns every piece, and
 * IsUnderline tests whether a segment runs just beside the pieces.
 */
using System.Collections.Generic;
using System.Windows;
using System;

namespace DraftRecognizer.Utilities
{
    public class DraftText : List<DraftSegment>
    {
        double _height;

        public bool IsVertical => Count == 0 ? false : (this[0].Angle >= 85 && this[0].Angle <= 95);
        public bool IsHorizontal => Count == 0 ? false : (this[0].Angle <= 5 || this[0].Angle >= 175);

        public DraftText(Point iP0, Point iP1, Point iP2, string iIndices)
        {
            _height = (iP2 - iP1).Length;
            //Split the text by characters
            string[] textIndices = iIndices.Split(new char[] { ';' });
            var indLength = new List<int>(textIndices.Length);
            int overalliLength = 0;
            foreach (var item in textIndices)
            {
                int indLen = 0;
                var symIndex = item.Split(new char[] { ',' });
                if (symIndex.Length > 1)
                {
                    // Entries with no second field, or one that fails to parse, keep 0 and are
                    // filled in below.
                    int.TryParse(symIndex[1], out indLen);
                }
                indLength.Add(indLen);
                overalliLength += indLen;
            }

            int avg = 50;
            for (int i = 0; i < indLength.Count; i++)
            {
                if (indLength[i] == 0)
                {
                    indLength[i] = avg;
                    overalliLength += avg;
                }
            }

            int index = 0;
            Point pBase = iP0;
            for (int i = 0; i < indLength.Count; i++)
            {
                // A width over three times 50 closes the current piece 100 units past that entry's
                // start, and the next piece begins after it. For example, widths 50, 200, 50
                // (total 300) give pieces over 0..150/300 and 250/300..1 of the baseline.
                if (indLength[i] > 3 * avg)
                {
                    Add(new DraftSegment(pBase, iP0 + (double)(index + 2 * avg) / overalliLength * (iP1 - iP0)));
                    pBase = iP0 + (double)(index + indLength[i]) / overalliLength * (iP1 - iP0);
                }
                index += indLength[i];
            }
            Add(new DraftSegment(pBase, iP1));
        }

        public void Rotate(double iShift)
        {
            foreach (var item in this)
            {
                item.RotateСounterСlockwise(iShift);
            }
        }

        public bool IsUnderline(DraftSegment iSeg)
        {
            if (!iSeg.IsParallel(this[0]))
            {
                return false;
            }
            // iSeg.P0 must lie on the non-negative CalcDistanceOY side of the first piece, no
            // further than half the text height.
            var dist = this[0].CalcDistanceOY(iSeg.P0);
            if (dist < 0 || dist > _height / 2)
            {
                return false;
            }
            foreach (var item in this)
            {
                var var0 = iSeg.CalcDistanceOX(item.P0);
                var var1 = iSeg.CalcDistanceOX(item.P1);
                // A piece qualifies when both ends project within -0.5 to 1.5 lengths of iSeg
                // along it, and iSeg is at least half the piece's length.
                if (var0 < -0.5 * iSeg.Length)
                {
                    continue;
                }
                if (var1 < -0.5 * iSeg.Length)
                {
                    continue;
                }
                if (var0 > 1.5 * iSeg.Length)
                {
                    continue;
                }
                if (var1 > 1.5 * iSeg.Length)
                {
                    continue;
                }
                if (iSeg.Length < 0.5 * item.Length)
                {
                    continue;
                }
                return true;
            }
            return false;
        }
    }
}
