/*
 * Orders draft segments by ascending Id, returning only the sign of the Id difference: -1, 0 or 1.
 */
using System;
using System.Collections.Generic;

namespace DraftRecognizer.Utilities
{
    public class DraftSegmentCompareId : IComparer<DraftSegment>
    {
        public DraftSegmentCompareId()
        {
        }

        public int Compare(DraftSegment seg0, DraftSegment seg1)
        {
            return Math.Sign(seg0.Id - seg1.Id);
        }
    }
}
