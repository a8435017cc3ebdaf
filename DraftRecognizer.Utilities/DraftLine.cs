/*
 * Represents a group of collinear segments along one line and finds dash patterns within it. Sort
 * orders the segments along the line's dominant angle, and GlueSegments merges gluable neighbours.
 * GlueDashSegments uses recursive backtracking to find chains of at least three segments whose
 * lengths and gaps follow a regular pattern, and BuildMainSegment turns each chain into a new
 * DraftLine. CutLineToBounds then trims the main segment to the span covered by other segments.
 * The recursion shares _maxDashLength to prune chains that cannot beat the longest one found.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;

namespace DraftRecognizer.Utilities
{
    //
    // The line (dash) strang consisting of approximately equal segments 
    //
    public class DraftLine : DraftSegmentGroup
    {
        // Minimal dash line shift/length ratio = 1/3
        private const double _minDashRatio = 3;
        // Part of the line we save when intersection. Shouldbe not less then 1/2
        private const double _cutRatio = 0.9;
        /// <summary>
        /// Probability given to every line built by BuildMainSegment.
        /// </summary>
        private const double _priority = 0.8;

        /// <summary>
        /// Length of the longest chain finished so far in the current GlueDashSegments run. It is
        /// reset there and used to prune the recursion.
        /// </summary>
        private int _maxDashLength;

        public DraftLine() : base() 
        { 
        }

        //
        // Sort the segments in the line along the line
        public override void Sort()
        {
            // The dominant angle is taken over all segments. The sort then uses a shift comparer
            // anchored on the current first segment.
            _angle =
                DraftSegment.GetDominantAngle(_segments, 0, _segments.Count);
            if (_segments.Count > 1)
            {
                DraftSegmentComparerShift dsc =
                    new DraftSegmentComparerShift(_segments[0]);
                _segments.Sort(dsc);
            }
        }

        //
        // Glue the segments into a single polygon
        // using threshold values
        public int GlueSegments(double iAngleTolerance, double iLinearTolerance)
        {
            int number_of_joins = 0;
            // Only consecutive segments are compared, so the result depends on the list order,
            // normally set by Sort.
            for (int i = 0; i < _segments.Count - 1; i++)
            {
                eGluePoints glue_points = _segments[i].CanGlue(
                    _segments[i + 1], iAngleTolerance, iLinearTolerance);
                if (glue_points != eGluePoints.None)
                {
                    _segments[i].GlueSegments(
                        _segments[i + 1], glue_points, false);
                    _segments.RemoveAt(i + 1);
                    number_of_joins++;
                    // Stepping back makes the merged segment be tested again against its new
                    // neighbour. Example: gluable A, B, C become A+B, then (A+B)+C, and the method
                    // returns 2.
                    i--;
                }
            }
            return number_of_joins;
        }

        private void FinalizeDashLine(
            List<int> iResultIndices,
            List<DraftLine> oResultLines)
        {
            // Chains shorter than three segments are dropped.
            if (iResultIndices.Count < 3)
                return;

            DraftLine line = new DraftLine();
            foreach (int idx in iResultIndices)
                line.AddSegment(_segments[idx]);

            // Build the main segment and inscribe the others into
            // its bounding box
            line.BuildMainSegment();
            oResultLines.Add(line);
        }

        /// <summary>
        /// Recursively Check if the segments in a line are appropriate for building a dash line
        /// </summary>
        /// <param name="ioResult">Indices of collected segments</param>
        /// <param name="iStart">Check segments, starting with this one</param>
        /// <param name="iLinearTolerance">Linear tolerance</param>
        private void RecurseCheckDashSegments(
            List<int> ioResult, 
            List<DraftLine> oResultLines,
            int iStart,
            double iLinearTolerance)
        {
            // The test segment is the last chain element. The search is pruned when the chain plus
            // every segment from the test index onward cannot reach the longest chain found so
            // far.
            int iTestIndex = ioResult[ioResult.Count - 1];
            if (ioResult.Count + (_segments.Count - iTestIndex) < _maxDashLength)
                return;

            double maxDist, minDist;
            bool direct;
            // maxDist and minDist are the longer and shorter lengths of the last two chain
            // segments; a one-element chain uses the segment at iStart as its partner. direct is
            // true when the test segment is the longer one.
            if (ioResult.Count <= 1)
            {
                direct = _segments[iTestIndex].Length > _segments[iStart].Length;
                maxDist = direct ? _segments[iTestIndex].Length : _segments[iStart].Length;
                minDist = direct ? _segments[iStart].Length : _segments[iTestIndex].Length;
            }
            else
            {
                int iTailIndex = ioResult[ioResult.Count - 2];
                direct = _segments[iTestIndex].Length > _segments[iTailIndex].Length;
                maxDist = direct ? _segments[iTestIndex].Length : _segments[iTailIndex].Length;
                minDist = direct ? _segments[iTailIndex].Length : _segments[iTestIndex].Length;

            }

            // The longer length must be at least three times the shorter. Example: lengths 9 and 3
            // pass, since 9 is not below 9. Lengths 8 and 3 return without finalizing this chain.
            if (maxDist<_minDashRatio * minDist)
                return;

            bool t = false;
            for (int i = iStart; i < _segments.Count; i++)
            {
                double no_gap;
                // A candidate must be dash-gluable to the test segment, and its gap no_gap must
                // lie within tolerance of [minDist, maxDist].
                if (_segments[iTestIndex].CanDashGlue(
                    _segments[i], iLinearTolerance, out no_gap) == eGluePoints.None)
                    continue;
                if (no_gap > maxDist + iLinearTolerance)
                    continue;
                if (no_gap < minDist - iLinearTolerance)
                    continue;

                // The < binds before ==. When direct, the candidate must be shorter than gap plus
                // tolerance and, next line, match minDist. Otherwise it must be at least gap plus
                // tolerance long.
                if (_segments[i].Length - iLinearTolerance < no_gap == direct)
                {
                    if (direct && (Math.Abs(_segments[i].Length - minDist) > iLinearTolerance))
                        continue;
                    // With two or more chain segments, the gap before the test segment must equal
                    // the new gap within tolerance, which keeps the spacing regular.
                    if (ioResult.Count > 1)
                    {
                        double prev_gap = -1;
                        int iTailIndex = ioResult[ioResult.Count - 2];
                        _segments[iTailIndex].CanDashGlue(_segments[iTestIndex],
                            iLinearTolerance, out prev_gap);
                        if (Math.Abs(prev_gap - no_gap) > iLinearTolerance)
                            continue;
                    }


                    // The candidate is appended and the chain is extended recursively. The chain
                    // is then trimmed back to its earlier length, so the next candidate starts
                    // from the same state.
                    t = true;
                    int count = ioResult.Count;
                    ioResult.Add(i);
                    RecurseCheckDashSegments(ioResult, oResultLines, i + 1, iLinearTolerance);
                    while (ioResult.Count > count)
                        ioResult.RemoveAt(ioResult.Count - 1);
                }
                
            }
            // No candidate extended the chain, so it is finalized if it has at least three
            // segments, and its length raises the pruning bound.
            if (!t)
            {
                FinalizeDashLine(ioResult, oResultLines);
                if (_maxDashLength < ioResult.Count)
                    _maxDashLength = ioResult.Count;
            }
        }

        /// <summary>
        /// True when the two lines share any segment, tested with List.Contains.
        /// </summary>
        private bool ContainsSubSegment(DraftLine iLine)
        {
            foreach (DraftSegment seg in _segments)
            {
                if (iLine._segments.Contains(seg))
                    return true;
            }
            return false;
        }

        // Make the dash lines containing more than two collinear segments, 
        // insert these elements to the unified line
        public void GlueDashSegments(
            double iLinearTolerance,
            List<DraftSegmentGroup> oResults)
        {
            // Chain starts stop two before the end, since a finalized chain needs three segments.
            if (_segments.Count < 3)
                return;

            // The purpose: to resort the segment set, so that if
            // the scan meets a dash line we turn back by _segments.Count-1 steps
            List<DraftLine> lines = new List<DraftLine>();
            List<int> indices = new List<int>();
            _maxDashLength = 0;
            for (int i = 0; i < _segments.Count - 2; i++)
            {
                indices.Clear();
                indices.Add(i);
                RecurseCheckDashSegments(indices, lines, i + 1, iLinearTolerance);
            }
            // Because the parameters are swapped, the order is descending: more segments first,
            // then longer lines. The length difference is truncated to int, so lines differing by
            // less than one unit compare equal.
            lines.Sort(
                delegate(DraftLine y, DraftLine x)
                {
                    if (x.Count != y.Count)
                        return x.Count - y.Count;
                    return (int)(x.Length - y.Length);
                });


            // Each kept line removes every later line that shares a segment with it. As a result,
            // no two lines added here have a common segment, and longer chains are preferred.
            for (int i = 0; i < lines.Count; i++)
            {
                oResults.Add(lines[i]);
                for (int j = lines.Count - 1; j > i; j--)
                    if (lines[j].ContainsSubSegment(lines[i]))
                        lines.RemoveAt(j);

            }
        }

        //
        // Build the main segment and inscribe the others into
        // its bounding box
        public override void BuildMainSegment()
        {
            double minX, maxX, minY, maxY;
            DraftSegment.ComputeBBox(_segments, out minX, out maxX, out minY, out maxY);
            // The main segment is the box diagonal matching the slope. Up to 90 degrees it runs
            // from (minX, minY) to (maxX, maxY); otherwise it runs from (maxX, minY) to (minX,
            // maxY).
            if (_segments[0].Angle <= 90.0)
                Initialize(
                    new Point(minX, minY),
                    new Point(maxX, maxY),
                    _segments[0].Thickness);
            else
                Initialize(
                    new Point(maxX, minY),
                    new Point(minX, maxY),
                    _segments[0].Thickness);
            SetColor(_segments[0].Color);
            // The band is three thicknesses wide, and _baseOBB is P0 moved half that width against
            // _perp. Example: thickness 2 and length 50 give width 6 and weight 200.
            _width = 3 * Thickness;
            _baseOBB = P0 - 0.5 * _width * _perp;
            Probability = _priority;
            Weight = Thickness * Thickness * Length;
        }

        // make own base segment shorter until it stopps 
        // intersection with all segments, given in the argument
        public void CutLineToBounds(List<DraftSegment> iSegments)
        {
            // Keeps the segments that IsIntersected accepts, then removes this line's own segments
            // from that set.
            List<DraftSegment> iSegments_ = iSegments.FindAll(
                delegate(DraftSegment x)
                {
                    return IsIntersected(x);
                });

            // Remove the current group from the bounderies, namely, it's always
            // intersected with itself
            iSegments_.RemoveAll(
                delegate(DraftSegment x)
                {
                    return _segments.Contains(x);
                });
            // minP starts above maxP, so if nothing updates them the method returns without
            // cutting. Parameters are fractions of Length along _dir from _p0.
            double minP = 1.0;
            double maxP = 0.0;
            foreach (DraftSegment curr_seg in iSegments_)
            {
                // find intersected segments, inscribed into segList and different from _segments
                double lowerTime, upperTime;
                // For a crossing segment only lowerTime is used, and it widens both ends of the
                // covered span.
                if (DraftSegment.IntersectSegments(this, curr_seg,
                    out lowerTime, out upperTime))
                {
                    if (minP>lowerTime)
                        minP = lowerTime;
                    if (maxP < lowerTime)
                        maxP = lowerTime;
                }
                else
                {
                    // Otherwise both endpoints are projected onto the line as fractions of its
                    // length. A segment lying wholly before 0 or wholly past 1 is ignored.
                    lowerTime = (curr_seg.P0 - _p0) * _dir / Length;
                    upperTime = (curr_seg.P1 - _p0) * _dir / Length;
                    if ((lowerTime <0 && upperTime<0) || (lowerTime>1 && upperTime>1))
                        continue;
                    minP = Math.Min(Math.Min(lowerTime,upperTime),minP);
                    maxP = Math.Max(Math.Max(lowerTime, upperTime), maxP);
                }

                // Once the covered span reaches both ends of the line, it is left uncut.
                if (minP<=0 && maxP>=1)
                    return;
            }
            if (minP> maxP)
                return;

            //parameters in [0,1] 
            // line is cut, if maxP > 0 or minP < 1
            if (minP > 0 || maxP<1)
            {
                if (maxP > 1)
                    maxP = 1;
                if (minP < 0)
                    minP = 0;
                // A span shorter than 0.9 is stretched toward both ends. Example: a span of 0.2 to
                // 0.6 gives ratio 0.4/0.9 ≈ 0.444, so minP ≈ 0.089 and maxP ≈ 0.822.
                if (maxP - minP < _cutRatio)
                {
                    double ratio = (maxP - minP) / _cutRatio;
                    minP *= ratio;
                    maxP = 1 - (1 - maxP) * ratio;
                }
                // _p1 is computed before _p0 moves, because both offsets are measured from the
                // original _p0.
                _p1 = _p0 + maxP*Length *_dir;
                _p0 = _p0 + minP * Length * _dir;
                
                
                // shorten the segment
                Initialize(_p0, _p1, Thickness);
                // After Initialize, the band offset and the cached bounding box are rebuilt for
                // the shortened segment, keeping the old _width.
                _baseOBB = P0 - 0.5 * _width * _perp;
                ResetBoundingBox();
            }
        }
    }
}
