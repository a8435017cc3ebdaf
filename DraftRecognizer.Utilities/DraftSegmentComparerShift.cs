/*
 * Orders segments by the smaller of the base segment's CalcDistanceOX values for each segment's
 * two endpoints, so the segment whose nearer end comes first along the base sorts first.
 */
using System;
using System.Collections.Generic;

namespace DraftRecognizer.Utilities
{
    public class DraftSegmentComparerShift : IComparer<DraftSegment>
    {
        readonly DraftSegment _base;
        public DraftSegmentComparerShift(DraftSegment iBase)
        {
            _base = iBase;
        }

        public int Compare(DraftSegment seg0, DraftSegment seg1)
        {
            return Math.Sign(Math.Min(_base.CalcDistanceOX(seg0.P0), _base.CalcDistanceOX(seg0.P1)) - Math.Min(_base.CalcDistanceOX(seg1.P0), _base.CalcDistanceOX(seg1.P1)));
        }
    }
}
