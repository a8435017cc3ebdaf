/*
 * Orders draft segments by where their start points fall along the direction at right angles to a
 * given angle in degrees, so segments stacked across a block sort in sequence.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace DraftRecognizer.Utilities
{
    public class DraftSegmentComparerInBlock : IComparer<DraftSegment>
    {
        Vector _baseDir;
        public DraftSegmentComparerInBlock(double iAngle)
        {
            // Adding 90 degrees turns the axis across the block. For example, angle 0 gives a base
            // direction of (0, 1), so segments sort by the Y of P0.
            var angle = (iAngle + 90) * Math.PI / 180;
            _baseDir = new Vector(Math.Cos(angle), Math.Sin(angle));
        }

        public int Compare(DraftSegment seg0, DraftSegment seg1)
        {
            return Math.Sign((seg0.P0 - seg1.P0) * _baseDir);
        }
    }
}
