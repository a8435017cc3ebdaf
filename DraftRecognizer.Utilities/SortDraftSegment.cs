/*
 * Comparers that order DraftSegment lists for sorting: by upper-end X or Y, by folded angle, or by
 * line offset. This prepares a list for DraftSegment's binary searches and grouping.
 */
using System;
using System.Collections.Generic;

namespace DraftRecognizer.Utilities
{
    public class DraftSegmentCompareXMax : IComparer<DraftSegment>
    {
       public DraftSegmentCompareXMax()
        {
        }

        public int Compare(DraftSegment seg0, DraftSegment seg1)
        {
            return Math.Sign(seg0.P1.X - seg1.P1.X);
        }
    }

    public class DraftSegmentCompareYMax : IComparer<DraftSegment>
    {
        public DraftSegmentCompareYMax()
        {
        }

        /// <summary>
        /// P1 is the end with the larger Y, so this sorts segments by their top;
        /// FirstSearchIndexP1Y relies on this order.
        /// </summary>
        public int Compare(DraftSegment seg0, DraftSegment seg1)
        {
            double _diff = seg0.P1.Y - seg1.P1.Y;
            return _diff < 0 ? -1 : (_diff > 0 ? 1 : 0);
        }
    }

    public class DraftSegmentComparerAngle : IComparer<DraftSegment>
    {
        private double _angleShift;

        public DraftSegmentComparerAngle(double iAngle)
        {
            _angleShift = iAngle;
        }

        /// <summary>
        /// Angles at or above 180 minus the shift are moved down by 180, so near-180 lines sort
        /// beside near-0 ones; with shift 2, 179 becomes -1 and sorts before 0.5.
        /// </summary>
        public int Compare(DraftSegment seg0, DraftSegment seg1)
        {
            double _angle0 = seg0.Angle < 180.0 - _angleShift ? seg0.Angle : seg0.Angle - 180.0;
            double _angle1 = seg1.Angle < 180.0 - _angleShift ? seg1.Angle : seg1.Angle - 180.0;
            double _diff = _angle0 - _angle1;

            return _diff < 0 ? -1 : (_diff > 0 ? 1 : 0);
        }
    }

    public class DraftSegmentComparerPerp : IComparer<DraftSegment>
    {
        private double _angle;
       
        public DraftSegmentComparerPerp(double iAngle)
        {
            _angle = iAngle;
        }

        /// <summary>
        /// Orders by GetPerp of P0 at a fixed angle, so segments on one line of that angle sort
        /// together.
        /// </summary>
        public int Compare(DraftSegment seg0, DraftSegment seg1)
        {
            return Math.Sign(
                DraftSegment.GetPerp(seg0.P0, _angle) -
                DraftSegment.GetPerp(seg1.P0, _angle));
        }
    }
}
