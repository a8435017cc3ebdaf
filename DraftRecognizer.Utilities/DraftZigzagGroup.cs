/*
 * A zigzag group that keeps the base point it was built from, so callers can tell which of its
 * ends is at the base; GetZigzagSide uses this to sort zigzags by the side of a centre they sit
 * on.
 */
using System.Collections.Generic;
using System.Windows;

namespace DraftRecognizer.Utilities
{
	public class DraftZigzagGroup : DraftSegmentGroup
	{
        private Point _basePnt;

        #region PROPERTIES

        public bool ZigzagOnP0 => (_basePnt - _p0).LengthSquared < (_basePnt - _p1).LengthSquared;

        public Point BasePoint => _basePnt;

        #endregion

        public DraftZigzagGroup(Point iBase)
        {
            _basePnt = iBase;
        }

        public static void GetZigzagSide(DraftSegmentGroup iSegment, Point iCenter, out DraftZigzagGroup onP0, out DraftZigzagGroup onP1)
        {
            onP0 = null;
            onP1 = null;

            List<DraftZigzagGroup> zigList = iSegment.GetSubSegments<DraftZigzagGroup>();

            foreach (DraftZigzagGroup zigzag in zigList)
            {
                Point nodeZigzag = zigzag.ZigzagOnP0 ? zigzag.P0 : zigzag.P1;

                Vector difAux = nodeZigzag - iCenter;

                // A positive dot product with the segment's direction files the zigzag under P1,
                // and zero or negative under P0; a later zigzag on the same side replaces an
                // earlier one.
                if (iSegment.Dir * difAux > 0)
                    onP1 = zigzag;
                else
                    onP0 = zigzag;
            }
        }
    }
}
