/*
 * Treats a set of draft segments as one segment with an oriented box: a corner _baseOBB, Length
 * along _dir and _width along _perp, plus an expanded box stretched along the axis by _expanded.
 * Both boxes are cached in PointsSet objects and rebuilt on read when empty, so any change to the
 * geometry must clear them through ResetBoundingBox or SetExpandedBoundingBox. GlueGroups clusters
 * groups with BuildTree, using IsCoincident through TouchGroupBBoxes, then folds each cluster into
 * one compound group with GlueBoxes. IntersectWithLine casts a line through a point along this
 * group's direction and widens a range with where it crosses another group's boxes.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace DraftRecognizer.Utilities
{
    public class DraftSegmentGroup : DraftSegment
    {
        /// <summary>
        /// Least share of the shorter extended length that two groups must overlap along the axis
        /// for IsCoincident to accept them; 0.15 means 15%.
        /// </summary>
        const double _boxOverlay = 0.15;

        /// <summary>
        /// Set only by GlueBoxes; it marks that _segments holds the flattened members of merged
        /// groups rather than raw strokes.
        /// </summary>
        bool _isGlued;
        protected List<DraftSegment> _segments;
        /// <summary>
        /// The box spans from this corner by Length (times the stretch) along _dir and by _width
        /// along _perp.
        /// </summary>
        protected Point _baseOBB;
        protected double _width;
        /// <summary>
        /// Stretch factor along the axis. The default of 1.2 on a length of 10 gives ExtLength 12,
        /// and BuildBoundingBox adds 1 at each end.
        /// </summary>
        protected double _expanded;

        PointsSet _box;
        PointsSet _boxExt;

        public override int Count => _segments.Count;

        public List<DraftSegment> SubSegments => _segments;

        public double Weight { get; set; }

        public double Probability { get; set; }

        public bool IsCompound => _isGlued;

        public double ExtLength => _expanded * Length;

        public PointsSet Box
        {
            get
            {
                // An empty set means the cache is stale, because ResetBoundingBox clears it;
                // corners run base start, base end, far end, far start.
                if (_box.Count == 0)
                {
                    BuildBoundingBox(1, _box);
                }
                return _box;
            }
        }

        public PointsSet ExpandedBox
        {
            get
            {
                if (_boxExt.Count == 0)
                {
                    BuildBoundingBox(_expanded, _boxExt);
                }
                return _boxExt;
            }
        }

        public double Width => _width;

        public DraftSegmentGroup() : base()
        {
            _segments = new List<DraftSegment>();
            _box = new PointsSet(4);
            _boxExt = new PointsSet(4);
            _expanded = 1.2;
        }

        /// <summary>
        /// Only collects the segments. Geometry, width and probability keep their defaults until
        /// something such as Initialize or a subclass's BuildMainSegment sets them.
        /// </summary>
        public DraftSegmentGroup(List<DraftSegment> iSeg) : this()
        {
            _segments.AddRange(iSeg);
        }

        public DraftSegmentGroup(DraftSegment iSeg) : this()
        {
            _segments.Add(iSeg);
            Initialize(iSeg.P0, iSeg.P1, iSeg.Thickness);
            // The box is centred on the stroke and three thicknesses wide; a thickness of 2 gives
            // a width of 6, from -3 to +3 across P0.
            _width = 3 * Thickness;
            _baseOBB = P0 - 0.5 * _width * _perp;
            Probability = 1;
        }

        public void AddSegment(DraftSegment iSeg)
        {
            _segments.Add(iSeg);
        }

        /// <summary>
        /// Ranks by Probability first, with Weight breaking ties; GlueBoxes uses it to pick the
        /// group whose axis the merged result takes.
        /// </summary>
        public int CompareForSort(DraftSegmentGroup iSeg)
        {
            if (Probability == iSeg.Probability)
            {
                return Weight.CompareTo(iSeg.Weight);
            }
            return Probability.CompareTo(iSeg.Probability);
        }

        public virtual void Sort()
        { }

        public virtual void BuildMainSegment()
        { }

        /// <summary>
        /// Returns only this group if it is a T; otherwise it returns the direct members that are
        /// T, without descending further. The list is empty when nothing matches.
        /// </summary>
        public List<T> GetSubSegments<T>() where T : DraftSegmentGroup
        {
            var subSegments = new List<T>();
            if (this is T)
                subSegments.Add(this as T);
            else
            {
                foreach (var item in SubSegments)
                {
                    if (item is T)
                    {
                        subSegments.Add(item as T);
                    }
                }
            }
            return subSegments;
        }

        /// <summary>
        /// Projects the points onto iAxis from iOXY and reports whether their span touches [0,
        /// iLength]. It returns true as soon as a point falls inside, or once points lie on both
        /// sides. For length 10, projections -2 then 12 return true, while 11 then 15 return false.
        /// </summary>
        static bool IsIntersectedProjection(List<Point> iPnts, double iLength, System.Windows.Vector iAxis, Point iOXY)
        {
            // Records the side of the first outside point: 0 before the range, 1 past its end.
            int code = -1; //0 - negative, 1 - positive
            foreach (var item in iPnts)
            {
                var dist = (item - iOXY) * iAxis;
                if (dist >= 0 && dist <= iLength)
                {
                    return true;
                }
                if (dist < 0)
                {
                    if (code == -1)
                    {
                        code = 0;
                    }
                    else if (code == 1)
                    {
                        return true;
                    }
                }
                else
                {
                    if (code == -1)
                    {
                        code = 1;
                    }
                    else if (code == 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true when the points' projection misses the expanded box, either along the axis
        /// over ExtLength or across it over _width, both measured from corner 0 of that box.
        /// </summary>
        public bool IsNotIntersectedPartial(List<Point> iPnts)
        {
            if (!IsIntersectedProjection(iPnts, ExtLength, _dir, ExpandedBox[0]))
                return true;
            if (!IsIntersectedProjection(iPnts, _width, _perp, ExpandedBox[0]))
                return true;
            return false;
        }

        /// <summary>
        /// The groups are taken as apart if either group's box axes separate the other group's
        /// expanded corners; only when neither does is the pair intersecting.
        /// </summary>
        public bool IsIntersected(DraftSegmentGroup iSeg)
        {
            if (IsNotIntersectedPartial((iSeg.ExpandedBox)))
            {
                return false;
            }
            if (iSeg.IsNotIntersectedPartial((ExpandedBox)))
            {
                return false;
            }
            return true;
        }

        bool IsCoincident(DraftSegmentGroup iSeg, double iAngleTolerance)
        {
            // Directions count as matching when they are near equal or nearly opposite; with a
            // tolerance of 5, a difference of 3 or 177 passes and 90 fails.
            var angleDif = Math.Abs(_angle - iSeg._angle);
            if (angleDif > iAngleTolerance && (angleDif < 180 - iAngleTolerance))
            {
                return false;
            }
            // Uses the smaller absolute CalcDistanceOY of iSeg's endpoints, which must stay within
            // 1.1 times the wider of the two widths.
            var dist = Math.Min(Math.Abs(CalcDistanceOY(iSeg._p0)), Math.Abs(CalcDistanceOY(iSeg._p1)));
            if (dist > 1.1 * Math.Max(_width, iSeg._width))
            {
                return false;
            }
            // Projects iSeg's endpoints onto this axis as [start1, end1], then pushes each end out
            // from the opposite end by iSeg's extended span. For example, 0..10 with Length 10 and
            // ExtLength 12 becomes -2..12.
            var start1 = Math.Min((iSeg.P0 - P0) * _dir, (iSeg.P1 - P0) * _dir);
            var end1 = Math.Max((iSeg.P0 - P0) * _dir, (iSeg.P1 - P0) * _dir);
            var start = end1 + (start1 - end1) / iSeg.Length * iSeg.ExtLength;
            var end = start1 + (end1 - start1) / iSeg.Length * iSeg.ExtLength;
            // This group's own extended range runs from (1 - _expanded)·Length to ExtLength; a
            // length of 10 at 1.2 gives -2..12.
            var minK = (1 - _expanded) * Length;
            var overlayLen = Math.Min(ExtLength, end) - Math.Max(minK, start);
            if (overlayLen < 0)
            {
                return false;
            }
            var minLen = Math.Min(ExtLength, iSeg.ExtLength);
            // With both ExtLength values at 12, the overlap must reach at least 1.8.
            return overlayLen < _boxOverlay * minLen ? false : true;
        }

        internal static bool TouchGroupBBoxes(DraftSegment iSeg0, DraftSegment iSeg1, double iAngleTolerance, double iLinearTolerance)
        {
            var sg0 = iSeg0 as DraftSegmentGroup;
            var sg1 = iSeg1 as DraftSegmentGroup;
            // Only pairs where both segments are groups can match; every other pair counts as not
            // touching.
            return sg0 != null && sg1 != null && sg0.IsCoincident(sg1, iAngleTolerance);
        }

        static DraftSegmentGroup GlueBoxes(DraftSegmentGroup iSeg0, DraftSegmentGroup iSeg1)
        {
            // Null acts as an empty start, so GlueGroups can fold a cluster beginning from null,
            // and a lone member comes back as the same object.
            if (iSeg0 == null && iSeg1 == null)
            {
                return null;
            }
            if (iSeg0 == null)
            {
                return iSeg1;
            }
            if (iSeg1 == null)
            {
                return iSeg0;
            }

            var res = new DraftSegmentGroup();
            res._isGlued = true;

            DraftSegmentGroup base0 = iSeg0;
            DraftSegmentGroup base1 = iSeg1;
            // The higher-ranked group becomes base0. Its axis and P0 anchor the merged segment,
            // which spans the lowest to highest projection of all four endpoints.
            if (base0.CompareForSort(base1) < 0)
            {
                base0 = iSeg1;
                base1 = iSeg0;
            }
            Point[] pnts = new Point[] { base0.P0, base0.P1, base1.P0, base1.P1 };
            var minV = base0.Projection(pnts, false);
            var maxV = base0.Projection(pnts, true);
            var expanded = Math.Max(iSeg0._expanded, iSeg1._expanded);

            res.Initialize(base0.P0 + minV * base0._dir, base0.P0 + maxV * base0._dir, Math.Max(base0.Thickness, base1.Thickness));
            // Already glued inputs contribute their members rather than themselves, so compound
            // groups stay one level deep.
            if (!base0._isGlued)
            {
                res._segments.Add(base0);
            }
            else
            {
                res._segments.AddRange(base0._segments);
            }
            if (!base1._isGlued)
            {
                res._segments.Add(base1);
            }
            else
            {
                res._segments.AddRange(base1._segments);
            }

            // The new box is fitted around base0's start-edge corners and all four of base1's
            // corners, measured along the merged axis.
            res.SetBoundingBox(new Point[] { base0.Box[0], base0.Box[3], base1.Box[0], base1.Box[1], base1.Box[2], base1.Box[3] });
            res.SetExpandedBoundingBox(expanded);
            // Probabilities combine like independent events, so 0.7 and 0.7 give 1 - 0.3·0.3 =
            // 0.91; weights add.
            res.Probability = 1 - (1 - base0.Probability) * (1 - base1.Probability);
            res.Weight = base0.Weight + base1.Weight;

            return res;
        }

        public static List<DraftSegmentGroup> GlueGroups(List<DraftSegmentGroup> inputSegments, double iAngleTolerance)
        {
            List<int> parent;
            List<DraftSegment> segments = new List<DraftSegment>(inputSegments.Count);
            for (int i = 0; i < inputSegments.Count; i++)
            {
                segments.Add(inputSegments[i]);
            }
            // parent[i] is used as the root of segment i; each root gets one slot, in the order
            // GetRoots lists them.
            BuildTree(segments, TouchGroupBBoxes, FirstSearchIndexId, iAngleTolerance, 1, out parent);
            List<int> roots;
            GetRoots(segments, parent, out roots);
            List<DraftSegmentGroup> res = new List<DraftSegmentGroup>(roots.Count);
            // Slots start null, so the first member glued into a slot is taken as it is.
            for (int i = 0; i < roots.Count; i++)
            {
                res.Add(null);
            }
            for (int i = 0; i < segments.Count; i++)
            {
                int index = roots.IndexOf(parent[i]);
                res[index] = GlueBoxes(res[index], segments[i] as DraftSegmentGroup);
            }
            return res;
        }

        /// <summary>
        /// Walks the edges of iSeg's box, or its expanded box, and collects the positions along
        /// _dir where a line from iStart crosses them. It returns true only when some crossing was
        /// found and the range brackets 0, meaning iStart lies within the box along that line.
        /// </summary>
        bool Intersect(Point iStart, DraftSegmentGroup iSeg, bool isExternal, out double oKmin, out double oKmax)
        {
            bool isInit = true;
            oKmin = 0;
            oKmax = 0;

            PointsSet box;
            if (isExternal)
            {
                box = iSeg.ExpandedBox;
            }
            else
            {
                box = iSeg.Box;
            }
            for (int i = 0; i < box.Count; i++)
            {
                if (IsNotIntersectedHalfCheck(iStart, box.Next(i), box[i]))
                {
                    continue;
                }
                double k0, k1;
                if (IntersectSegments(box[i] - iStart, _dir, 1, box.Next(i) - box[i], 1, out k0, out k1))
                {
                    // k1 is the position on the edge; only crossings within the edge itself, from
                    // 0 to 1, are kept.
                    if (k1 < 0 || k1 > 1)
                    {
                        continue;
                    }
                    // A single crossing point counts once, so both values take its position along
                    // the line.
                    k1 = k0;
                }
                else
                {
                    // A parallel edge counts only when it lies on the line itself, and then both
                    // of its endpoints add their positions.
                    if ((box[i] - iStart) * _perp != 0)
                    {
                        continue;
                    }
                    k0 = (box[i] - iStart) * _dir;
                    k1 = (box.Next(i) - iStart) * _dir;
                }
                if (isInit)
                {
                    oKmin = Math.Min(k0, k1);
                    oKmax = Math.Max(k0, k1);
                    isInit = false;
                }
                else
                {
                    oKmin = Math.Min(Math.Min(k0, k1), oKmin);
                    oKmax = Math.Max(Math.Max(k0, k1), oKmax);
                }
            }

            if (!isInit && oKmin <= 0 && oKmax >= 0)
            {
                return true;
            }
            return false;
        }

        bool IntersectWithLines(Point iCenter, DraftSegmentGroup iParent, List<DraftSegmentGroup> iSegments, bool isExternal, ref double oKmin, ref double oKmax)
        {
            bool isRes = false;
            foreach (var item in iSegments)
            {
                double local0, local1;
                bool intersected = false;
                // DraftLine members are tested against the parent group's box instead of their
                // own.
                if (item is DraftLine)
                {
                    intersected = Intersect(iCenter, iParent, isExternal, out local0, out local1);
                }
                else
                {
                    intersected = Intersect(iCenter, item, isExternal, out local0, out local1);
                }
                if (intersected)
                {
                    // The caller's range is only widened. Since IntersectWithLine starts it at
                    // 0..0, the result always includes 0.
                    oKmin = Math.Min(oKmin, local0);
                    oKmax = Math.Max(oKmax, local1);
                    isRes = true;
                }
            }
            return isRes;
        }

        /// <summary>
        /// Inner boxes are tried first, and expanded boxes only if no inner box is crossed. If
        /// neither is crossed, the outputs stay unchanged.
        /// </summary>
        public void IntersectWithLine(Point iCenter, DraftSegmentGroup iSeg, double iIntervalInt, ref double oKmin, ref double oKmax)
        {
            double kmin = 0, kmax = 0;
            List<DraftSegmentGroup> lines = new List<DraftSegmentGroup>();
            if (iSeg._isGlued)
            {
                foreach (var item in iSeg.SubSegments)
                {
                    var seg = item as DraftSegmentGroup;
                    if (seg != null)
                    {
                        lines.Add(seg);
                    }
                }
            }
            else
            {
                lines.Add(iSeg);
            }

            bool isExtendInsteadOfInner = false;
            if (!IntersectWithLines(iCenter, iSeg, lines, isExtendInsteadOfInner, ref kmin, ref kmax))
            {
                isExtendInsteadOfInner = true;
                if (!IntersectWithLines(iCenter, iSeg, lines, isExtendInsteadOfInner, ref kmin, ref kmax))
                {
                    return;
                }
            }

            var d = _dir * (iCenter - P0);
            // A crossing is ignored when it starts before (1 - iIntervalInt)·ExtLength and ends
            // after iIntervalInt·ExtLength along this group. With 0.8 and ExtLength 10, a span of
            // 1..9 is dropped and 5..9 is merged.
            if (kmin + d < (1 - iIntervalInt) * ExtLength && kmax + d > iIntervalInt * ExtLength)
            {
                return;
            }
            oKmin = Math.Min(oKmin, kmin);
            oKmax = Math.Max(oKmax, kmax);
        }

        protected void BuildBoundingBox(double iExt, PointsSet oBox)
        {
            oBox.Clear();
            // The extra length is split evenly between the ends: iExt 1.2 on length 10 gives minK
            // -1 and maxK 11, while iExt 1 gives the exact box.
            double minK = -(iExt - 1) / 2 * Length;
            double maxK = (1 + (iExt - 1) / 2) * Length;
            oBox.Add(_baseOBB + minK * _dir);
            oBox.Add(_baseOBB + maxK * _dir);
            oBox.Add(_baseOBB + maxK * _dir + _width * _perp);
            oBox.Add(_baseOBB + minK * _dir + _width * _perp);
        }

        /// <summary>
        /// Keeps the current axis and Length but moves the corner to the lowest projection along
        /// _dir and across _perp. The width becomes the span of the points across the axis.
        /// </summary>
        public void SetBoundingBox(Point[] iPoints)
        {
            ResetBoundingBox();
            var min = Projection(iPoints, false);
            var minPrep = Projection(iPoints, false, true);
            var maxPrep = Projection(iPoints, true, true);
            _baseOBB = P0 + min * _dir + minPrep * _perp;
            _width = maxPrep - minPrep;
        }

        public void ResetBoundingBox()
        {
            _box.Clear();
            _boxExt.Clear();
        }

        /// <summary>
        /// GlueBoxes passes the larger stretch of the two merged groups.
        /// </summary>
        public void SetExpandedBoundingBox(double iK)
        {
            _expanded = iK;
            // The cached expanded box is rebuilt with the new stretch on its next read.
            _boxExt.Clear();
        }

    }
}
