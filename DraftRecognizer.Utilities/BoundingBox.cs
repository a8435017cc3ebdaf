/*
 * Classifies points and DraftSegments against an axis-aligned rectangle held as lower corner _p0
 * and upper corner _p1, built either from four side segments or from the extent of a segment
 * array. The _isInner flag is fixed at construction and flips the sign of the point test, so
 * IsOuter and IsInner(DraftSegment) swap which side of the edges they treat as inside. Segment
 * tests use each segment's Thickness as their tolerance.
 */
using System;
using System.Linq;
using System.Windows;

namespace DraftRecognizer.Utilities
{
    public class BoundingBox
    {
        public double Area => Math.Abs((_p1.X - _p0.X) * (_p1.Y - _p0.Y));

        public BoundingBox(DraftSegment iSeg0, DraftSegment iSeg1, DraftSegment iSeg2, DraftSegment iSeg3, double iArea)
        {
            // If segment 0 is horizontal, segments 0 and 2 bound Y and segments 1 and 3 bound X;
            // otherwise the roles swap.
            if (iSeg0.IsHorizontal)
            {
                _p0 = new Point(Math.Min(Math.Min(iSeg1.P0.X, iSeg1.P1.X), Math.Min(iSeg3.P0.X, iSeg3.P1.X)),
                    Math.Min(Math.Min(iSeg0.P0.Y, iSeg0.P1.Y), Math.Min(iSeg2.P0.Y, iSeg2.P1.Y)));
                _p1 = new Point(Math.Max(Math.Max(iSeg1.P0.X, iSeg1.P1.X), Math.Max(iSeg3.P0.X, iSeg3.P1.X)),
                    Math.Max(Math.Max(iSeg0.P0.Y, iSeg0.P1.Y), Math.Max(iSeg2.P0.Y, iSeg2.P1.Y)));
            }
            else
            {
                _p0 = new Point(Math.Min(Math.Min(iSeg0.P0.X, iSeg0.P1.X), Math.Min(iSeg2.P0.X, iSeg2.P1.X)),
                    Math.Min(Math.Min(iSeg1.P0.Y, iSeg1.P1.Y), Math.Min(iSeg3.P0.Y, iSeg3.P1.Y)));
                _p1 = new Point(Math.Max(Math.Max(iSeg0.P0.X, iSeg0.P1.X), Math.Max(iSeg2.P0.X, iSeg2.P1.X)),
                    Math.Max(Math.Max(iSeg1.P0.Y, iSeg1.P1.Y), Math.Max(iSeg3.P0.Y, iSeg3.P1.Y)));
            }

            // 0.5625 is 0.75 squared; with iArea 100, a box of area 50 is inner and one of area 60
            // is not.
            _isInner = Area < 0.5625 * iArea;
        }

        /// <summary>
        /// An empty array makes Min throw InvalidOperationException.
        /// </summary>
        public BoundingBox(DraftSegment[] iSegs)
        {
            _p0 = new Point(iSegs.Select(x => Math.Min(x.P0.X, x.P1.X)).Min(),
                iSegs.Select(x => Math.Min(x.P0.Y, x.P1.Y)).Min());
            _p1 = new Point(iSegs.Select(x => Math.Max(x.P0.X, x.P1.X)).Max(),
                iSegs.Select(x => Math.Max(x.P0.Y, x.P1.Y)).Max());

            _isInner = true;
        }

        /// <summary>
        /// Box 0..10, tolerance 1: (5,5) gives 1, (10.5,5) gives 0 because it lies in the band, and
        /// (12,5) gives -1; when _isInner is false these signs are negated.
        /// </summary>
        private int IsInner(Point iPnt, double iTolerance)
        {
            int result = 0;
            if (_p0.X + iTolerance <= iPnt.X && iPnt.X <= _p1.X - iTolerance &&
                _p0.Y + iTolerance <= iPnt.Y && iPnt.Y <= _p1.Y - iTolerance)
                result = 1;
            else if (iPnt.X <= _p0.X - iTolerance || _p1.X + iTolerance <= iPnt.X ||
                     iPnt.Y <= _p0.Y - iTolerance || _p1.Y + iTolerance <= iPnt.Y)
                result = -1;

            return _isInner ? result : -result;
        }

        /// <summary>
        /// Starts at _p0 going +Y or +X when isUp, otherwise at _p1 going the other way, and
        /// returns true only if neither DraftSegment half check excludes the segment.
        /// </summary>
        private bool IsIntersected(bool isUp, bool isHorizontal, DraftSegment iSeg)
        {
            Point seg0 = isUp ? _p0 : _p1;
            Point seg1 = isUp ? _p1 : _p0;
            Vector dir = isHorizontal ? new Vector(0, 1) : new Vector(1, 0);
            if (!isUp)
                dir = -dir;

            if (DraftSegment.IsNotIntersectedHalfCheck(seg0, dir, iSeg.P0, iSeg.P1))
                return false;
            if (iSeg.IsNotIntersectedHalfCheck(iSeg.P0, seg0, seg1))
                return false;

            return true;
        }

        /// <summary>
        /// Each test compares one coordinate at a time against the lines through the edges.
        /// </summary>
        public bool IsOnBound(Point iPnt, double iTolerance)
        {
            if (Math.Abs(_p0.X - iPnt.X) <= iTolerance || Math.Abs(_p1.X - iPnt.X) <= iTolerance ||
                Math.Abs(_p0.Y - iPnt.Y) <= iTolerance || Math.Abs(_p1.Y - iPnt.Y) <= iTolerance)
                return true;

            return false;
        }

        /// <summary>
        /// An inner box measures only P0 against the two edges parallel to the segment: for box Y
        /// 0..10 and a horizontal segment at 9.8 with thickness 0.5, d1 - d0 is 0.2, so the segment
        /// is on the bound.
        /// </summary>
        public bool IsOnBound(DraftSegment iSeg)
        {
            if (!_isInner)
                return IsOnBound(iSeg.P0, iSeg.Thickness) && IsOnBound(iSeg.P1, iSeg.Thickness);

            double d0, d1;
            if (iSeg.IsHorizontal)
            {
                d0 = iSeg.P0.Y - _p0.Y;
                d1 = _p1.Y - _p0.Y;
            }
            else
            {
                d0 = iSeg.P0.X - _p0.X;
                d1 = _p1.X - _p0.X;
            }

            if (Math.Abs(d0) <= iSeg.Thickness)
                return true;

            if (Math.Abs(d1 - d0) <= iSeg.Thickness)
                return true;

            return false;
        }

        public bool IsInner(DraftSegment iSeg)
        {
            return !IsOnBound(iSeg) && !IsOuter(iSeg);
        }

        /// <summary>
        /// When _isInner is false, a -1 means an endpoint lies well inside the rectangle.
        /// </summary>
        public bool IsOuter(DraftSegment iSeg)
        {
            if (IsInner(iSeg.P0, iSeg.Thickness) < 0 || IsInner(iSeg.P1, iSeg.Thickness) < 0 )
                return true;

            return false;
        }

        public bool CheckOuterSegmentIntersection(DraftSegment iSeg)
        {
            return IsIntersected(true, true, iSeg) || IsIntersected(true, false, iSeg) ||
                   IsIntersected(false, true, iSeg) || IsIntersected(false, false, iSeg);
        }

        private readonly Point _p0;
        private readonly Point _p1;
        private readonly bool _isInner;
    }
}
