/*
 * Sorts a list of DraftSegments into a tree of boxes and finds intersections by testing only pairs
 * that share a box or an ancestor line. BuildHierarchy cuts each box across its longer side.
 * Segments lying wholly on one side, by at least the tolerance, move into a child, and segments
 * crossing the cut stay in the parent. Segments in sibling subtrees are therefore at least twice
 * the tolerance apart on the cut axis and are never compared. Call BuildHierarchy once after
 * construction, then call GetNextSegmentIntersections until it returns false.
 */
using System;
using System.Collections.Generic;

namespace DraftRecognizer.Utilities
{
    public class BoundingBoxHierarchy
    {
        public BoundingBoxHierarchy(List<DraftSegment> iSegments, double iTolerance)
        {
            _segments = iSegments;
            _tolerance = iTolerance;
            // The capacity is an estimate of one box per seven segments plus one; the list grows
            // if needed.
            _allBoxes = new List<BoundingBoxItem>(_segments.Count / _minCountToSplit + 1);
            InitIterator();
        }

        public void Reset()
        {
            // BuildHierarchy afterwards would throw, since the segments are cleared too.
            _segments = null;
            // With no boxes left, GetNextSegmentIntersections returns false from then on.
            _allBoxes.Clear();
        }

        public void BuildHierarchy()
        {
            List<int> map = new List<int>(_segments.Count);
            for (int i = 0; i < _segments.Count; i++) 
                map.Add(i);

            // Each popped box is split only once, and its children are pushed to be split in turn;
            // a parent is always added to _allBoxes before its children.
            Stack<BoundingBoxItem> worklist =
                new Stack<BoundingBoxItem>(_segments.Count / _minCountToSplit + 1);
            BoundingBoxItem root = new BoundingBoxItem(null, map, _segments, _tolerance);
            _allBoxes.Add(root);
            worklist.Push(root);
            while (worklist.Count > 0)
            {
                if (worklist.Pop().Split(out BoundingBoxItem child0, out BoundingBoxItem child1))
                {
                    if (child0 != null)
                    {
                        _allBoxes.Add(child0);
                        worklist.Push(child0);
                    }

                    if (child1 != null)
                    {
                        _allBoxes.Add(child1);
                        worklist.Push(child1);
                    }
                }
            }
        }

        /// <summary>
        /// Boxes holding fewer than this many segments stay leaves.
        /// </summary>
        private const int _minCountToSplit = 7;

        private class BoundingBoxItem
        {
            public List<int> SegmentIdx;
            public readonly BoundingBoxItem Parent;

            // The hierarchy's segments and tolerance, handed down from the root to every child.
            private readonly List<DraftSegment> _segments;
            private readonly double _tolerance;

            public BoundingBoxItem(BoundingBoxItem iParent, List<int> iMap, List<DraftSegment> iSegments, double iTolerance)
            {
                Parent = iParent;
                _segments = iSegments;
                _tolerance = iTolerance;
                Refresh(iMap);
            }

            /// <summary>
            /// Also recomputes the box extents from the listed segments, so after a split the
            /// parent shrinks to the segments that cross its cut.
            /// </summary>
            private void Refresh(List<int> iMap)
            {
                SegmentIdx = iMap;
                List<DraftSegment> segsInBox = new List<DraftSegment>(iMap.Count);
                foreach (int i in iMap)
                    segsInBox.Add(_segments[i]);
                DraftSegment.ComputeBBox(segsInBox, out _minX, out _maxX, out _minY, out _maxY);
            }

            /// <summary>
            /// With _minX 0, _maxX 10, iK 0.5 and tolerance 0.1, the cut is at x = 5. A segment
            /// with both X values at or below 4.9 goes to child0, one with both at or above 5.1
            /// goes to child1, and anything touching the band or crossing the cut stays in the
            /// parent.
            /// </summary>
            private void SplitX(double iK, out List<int> oChild0, out List<int> oChild1, out List<int> oParent)
            {
                double x = _minX + iK * (_maxX - _minX);
                oChild0 = new List<int>(SegmentIdx.Count);
                oChild1 = new List<int>(SegmentIdx.Count);
                oParent = new List<int>(SegmentIdx.Count);
                foreach (int i in SegmentIdx)
                {
                    DraftSegment seg = _segments[i];
                    if (seg.P0.X <= x - _tolerance && seg.P1.X <= x - _tolerance)
                        oChild0.Add(i);
                    else if (seg.P0.X >= x + _tolerance && seg.P1.X >= x + _tolerance)
                        oChild1.Add(i);
                    else
                        oParent.Add(i);
                }
            }

            private void SplitY(double iK, out List<int> oChild0, out List<int> oChild1, out List<int> oParent)
            {
                double y = _minY + iK * (_maxY - _minY);
                oChild0 = new List<int>(SegmentIdx.Count);
                oChild1 = new List<int>(SegmentIdx.Count);
                oParent = new List<int>(SegmentIdx.Count);
                foreach (int i in SegmentIdx)
                {
                    DraftSegment seg = _segments[i];
                    if (seg.P0.Y <= y - _tolerance && seg.P1.Y <= y - _tolerance)
                        oChild0.Add(i);
                    else if (seg.P0.Y >= y + _tolerance && seg.P1.Y >= y + _tolerance)
                        oChild1.Add(i);
                    else
                        oParent.Add(i);
                }
            }

            /// <summary>
            /// oHorizontal true means the box is at least as wide as it is tall, and Split then
            /// cuts with SplitX along a vertical line. Width 8 and height 3 give a cut at the X
            /// midpoint, since oK is always 0.5.
            /// </summary>
            private bool FindBestSplitting(out bool oHorizontal, out double oK)
            {
                oHorizontal = false;
                oK = 0.5; // middle

                // Splitting stops only when both sides are under three tolerances; one long side
                // still allows a split.
                if (_maxX - _minX < 3*_tolerance && _maxY - _minY < 3 * _tolerance)
                    return false; // a box is too small and segments are too close

                oHorizontal = _maxX - _minX >= _maxY - _minY;
                return true;
            }

            /// <summary>
            /// Returns true whenever at least one child got segments, even if the other is null;
            /// BuildHierarchy skips a null child.
            /// </summary>
            public bool Split(out BoundingBoxItem oChild0, out BoundingBoxItem oChild1)
            {
                oChild0 = null;
                oChild1 = null;

                if (SegmentIdx.Count < _minCountToSplit)
                    return false; // small amount of segments

                if (!FindBestSplitting(out bool isX, out double k))
                    return false;

                List<int> childMap0, childMap1, parentMap;
                if (isX)
                    SplitX(k, out childMap0, out childMap1, out parentMap);
                else
                    SplitY(k, out childMap0, out childMap1, out parentMap);

                // Every segment crosses the cut, so a split would change nothing and the box stays
                // a leaf.
                if (childMap0.Count == 0 && childMap1.Count == 0)
                    return false; // can not split

                if (childMap0.Count != 0)
                    oChild0 = new BoundingBoxItem(this, childMap0, _segments, _tolerance);
                if (childMap1.Count != 0)
                    oChild1 = new BoundingBoxItem(this, childMap1, _segments, _tolerance);

                Refresh(parentMap);
                return true;
            }

            private double _minX;
            private double _minY;
            private double _maxX;
            private double _maxY;
        }

        /// <summary>
        /// Each hierarchy keeps its own segments and tolerance; its boxes get them at construction.
        /// </summary>
        private List<DraftSegment> _segments;
        private double _tolerance;
        private List<BoundingBoxItem> _allBoxes;

        #region Iterator
        public void InitIterator()
        {
            _curBox = 0;
            _curSegInBox = -1;
        }

        /// <summary>
        /// Moves to the next segment slot, skipping boxes whose lists are exhausted or empty; past
        /// the last box it returns a null box and -1.
        /// </summary>
        private void Next(out BoundingBoxItem oBox, out int oSegIdx)
        {
            while (_curBox < _allBoxes.Count)
            {
                _curSegInBox++;
                if (_curSegInBox >= _allBoxes[_curBox].SegmentIdx.Count)
                {
                    _curBox++;
                    _curSegInBox = -1;
                }
                else
                    break;
            }

            oSegIdx = _curSegInBox;
            if (_curBox < _allBoxes.Count)
                oBox = _allBoxes[_curBox];
            else
                oBox = null;
        }

        /// <summary>
        /// Each point id is 3 × segment index plus 0 for P0, 1 for P1 and 2 for a point on the
        /// edge, and every list starts with the current segment's own id. For segment 4 meeting
        /// segment 2 at segment 4's P1 and on segment 2's edge, oPointsOnP1 becomes 13, 8.
        /// </summary>
        public bool GetNextSegmentIntersections(out List<int> oPointsOnP0, out List<int> oPointsOnP1,
            out List<int> oPointsOnEdge)
        {
            Next(out BoundingBoxItem box, out int idx);
            if (box == null || idx < 0)
            {
                oPointsOnP0 = null;
                oPointsOnP1 = null;
                oPointsOnEdge = null;
                return false;
            }

            oPointsOnP0 = new List<int>();
            oPointsOnP1 = new List<int>();
            oPointsOnEdge = new List<int>();

            int segIdx = box.SegmentIdx[idx];
            oPointsOnP0.Add(3 * segIdx);
            oPointsOnP1.Add(3 * segIdx + 1);
            oPointsOnEdge.Add(3 * segIdx + 2);

            DraftSegment seg0 = _segments[segIdx];

            // Within the current box only earlier segments are tested, so each same-box pair is
            // seen once. Ancestor boxes are scanned whole, because their own segments never test
            // against descendants.
            int startIdx = idx - 1;
            while (box != null)
            {
                for (int i = startIdx; i >= 0; i--)
                {
                    int checkedSegIdx = box.SegmentIdx[i];
                    DraftSegment seg1 = _segments[checkedSegIdx];

                    if (!DraftSegment.IntersectSegments(seg0, seg1, _tolerance, out eIntersectPoints pnt0,
                            out eIntersectPoints pnt1)) 
                        continue;

                    // The list is chosen by where the hit lies on the current segment; the id
                    // added is chosen by where it lies on the other segment.
                    List<int> ptsOnCur;
                    if (pnt0 == eIntersectPoints.onPnt0)
                        ptsOnCur = oPointsOnP0;
                    else if (pnt0 == eIntersectPoints.onPnt1)
                        ptsOnCur = oPointsOnP1;
                    else
                        ptsOnCur = oPointsOnEdge;

                    int id;
                    if (pnt1 == eIntersectPoints.onPnt0)
                        id = 0;
                    else if (pnt1 == eIntersectPoints.onPnt1)
                        id = 1;
                    else
                        id = 2;
                    ptsOnCur.Add(3 * checkedSegIdx + id);
                }

                box = box.Parent;
                if (box != null)
                    startIdx = box.SegmentIdx.Count - 1;
            }

            return true;
        }

        private int _curBox;
        private int _curSegInBox;
        #endregion
    }
}
