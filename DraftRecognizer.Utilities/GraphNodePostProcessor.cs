/*
 * Adjusts the probabilities of detected junction nodes. The per-node FixProbability returns a
 * factor from 0.9 down to 0.5 as more zigzag marks around the node meet at right angles. Otherwise
 * it returns 0.8 when a segment at the node is much longer or shorter than the rest and has no
 * zigzag. The component overload keeps only nodes the component covers, halves them all for very
 * large components and keeps the five most probable.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Linq;

namespace DraftRecognizer.Utilities
{
    internal static class GraphNodePostProcessor
    {
        private static bool CheckPattern_LongSegment(GraphNode iNode)
        {
            const double _difLongSegment = 0.6;

            // A segment that crosses the node counts at half its length.
            List<double> lengthList = new List<double>(iNode.Segments.Count);
            for (int i = 0; i < iNode.Segments.Count; i++)
            {
                if (iNode.IntersectMode[i] == eIntersectPoints.onInternal)
                    lengthList.Add(iNode.Segments[i].Length / 2);
                else
                    lengthList.Add(iNode.Segments[i].Length);
            }

            double avg, stdDev, stdDevP;
            DraftTrapezium.CalcAvg(lengthList, out avg, out stdDev, out stdDevP);

            // With avg at 20, a length above 20 / 0.6 ≈ 33.3 or below 12 qualifies, unless its
            // segment already has zigzag sub-segments.
            for (int i = 0; i < lengthList.Count; i++)
            {
                if (avg < _difLongSegment * lengthList[i] || lengthList[i] < _difLongSegment * avg)
                    if (iNode.Segments[i].GetSubSegments<DraftZigzagGroup>().Count == 0)
                        return true;
            }

            return false;
        }

        private static int CheckPattern_Zigzag3(GraphNode iNode)
        {
            const double _epsZigzag = 0.1;
            const double _kZigzag1 = 0.9;

            List<DraftZigzagGroup> zigzagList = new List<DraftZigzagGroup>(iNode.Segments.Count);

            foreach (DraftSegmentGroup segment in iNode.Segments)
            {
                // Collects the zigzag groups on either side of each segment at the node.
                DraftZigzagGroup.GetZigzagSide(segment, iNode.Center, out DraftZigzagGroup onP0, out DraftZigzagGroup onP1);

                if (onP0 != null)
                    zigzagList.Add(onP0);

                if (onP1 != null)
                    zigzagList.Add(onP1);
            }

            //Eliminate repeated
            zigzagList = zigzagList.Distinct().ToList();

            if (zigzagList.Count < 2)
                return 0;

            List<DraftSegmentGroup> groupList = new List<DraftSegmentGroup>();

            // Greedy grouping: the last zigzag seeds a group, and every remaining zigzag parallel
            // or perpendicular to it joins the group and leaves the list. Groups of fewer than two
            // are dropped, as is a single leftover zigzag.
            while (zigzagList.Count >= 2)
            {
                DraftZigzagGroup zz0 = zigzagList[zigzagList.Count - 1];
                zigzagList.RemoveAt(zigzagList.Count - 1);

                DraftSegmentGroup group = new DraftSegmentGroup(zz0);

                for (int i = 0; i < zigzagList.Count; i++)
                {
                    if (zigzagList[i].IsParallel(zz0) || zigzagList[i].IsPerpendicular(zz0))
                    {
                        group.AddSegment(zigzagList[i]);
                        zigzagList.RemoveAt(i);
                        i--;
                    }
                }

                if (group.Count >= 2)
                    groupList.Add(group);
            }

            //Evaluate coincidences
            int maxCoincidences = 0;

            foreach (DraftSegmentGroup group in groupList)
            {
                int accumCoincidences = 0;

                // Splits the sub-segments into those nearly parallel to the first one (absolute
                // dot product above 0.9, including the first itself) and those nearly
                // perpendicular to it (below 0.1).
                List<DraftSegment> listP = group.SubSegments.FindAll(x => Math.Abs(x.Dir * group.SubSegments[0].Dir) > _kZigzag1);

                List<DraftSegment> listL = group.SubSegments.FindAll(x => Math.Abs(x.Dir * group.SubSegments[0].Dir) < _epsZigzag);

                foreach (DraftSegment segP in listP)
                {
                    DraftZigzagGroup zigP = segP as DraftZigzagGroup;

                    foreach (DraftSegment segL in listL)
                    {
                        DraftZigzagGroup zigL = segL as DraftZigzagGroup;

                        // Each base point is measured across the other zigzag, along its Perp,
                        // from that zigzag's base-side end. A pair coincides when both offsets are
                        // within 10% of the width of half the width; for a width of 10, the offset
                        // must be 4 to 6 in size.
                        double idxP = zigP.ZigzagOnP0 ? (zigL.BasePoint - zigP.P0) * zigP.Perp : (zigL.BasePoint - zigP.P1) * zigP.Perp;
                        double idxL = zigL.ZigzagOnP0 ? (zigP.BasePoint - zigL.P0) * zigL.Perp : (zigP.BasePoint - zigL.P1) * zigL.Perp;

                        if (Math.Abs(Math.Abs(idxP) - zigP.Width / 2) <= _epsZigzag * zigP.Width && Math.Abs(Math.Abs(idxL) - zigL.Width / 2) <= _epsZigzag * zigL.Width)
                            accumCoincidences++;
                    }
                }

                if (accumCoincidences > maxCoincidences)
                    maxCoincidences = accumCoincidences;
            }

            // Returns the highest count of any group, or 0 when there are fewer than two zigzags
            // or no group scores.
            return maxCoincidences;
        }

        public static double FixProbability(GraphNode iNode)
        {
            const double _kZigzag1 = 0.9;
            const double _kZigzag2 = 0.75;
            const double _kZigzag3 = 0.75;
            const double _kZigzag4 = 0.5;

            const double _kLongSegment = 0.8;

            // With no node or no segments, the factor stays at 1.
            if (iNode == null || iNode.Segments.Count == 0)
                return 1.0;

            int nbPar = CheckPattern_Zigzag3(iNode);

            if (nbPar == 1)
                return _kZigzag1;

            if (nbPar == 2)
                return _kZigzag2;

            if (nbPar == 3)
                return _kZigzag3;

            if (nbPar >= 4)
                return _kZigzag4;

            // The long-segment check runs only when no coincidences were found.
            double factor = 1.0;

            if (CheckPattern_LongSegment(iNode))
                factor *= _kLongSegment;

            return factor;
        }

        /// <summary>
        /// Works on ioNodes in place, changing both their order and their Probability.
        /// </summary>
        public static void FixProbability(DraftComponent iComponent, double iAvgArea, List<GraphNode> ioNodes)
        {
            const double _kBigBox = 0.5;
            const double _difBigSize = 700;
            const double _difBigArea = 170000;

            const int _maxNodePerComponent = 5;

            ioNodes.RemoveAll(x => !iComponent.IsIntersected(x.Center));

            double compArea = iComponent.Size.Width * iComponent.Size.Height;

            // Large means at least 700 in width or height and an area of at least 170000: 800 ×
            // 250 qualifies, while 800 × 200 does not.
            if ((iComponent.Size.Width >= _difBigSize || iComponent.Size.Height >= _difBigSize) && compArea >= _difBigArea)
                ioNodes.ForEach(x => x.Probability *= _kBigBox);

            // Sorts highest probability first, so the trim below keeps the five most probable
            // nodes.
            ioNodes.Sort((x, y) => (y.Probability.CompareTo(x.Probability)));

            if (ioNodes.Count > _maxNodePerComponent)
                ioNodes.RemoveRange(_maxNodePerComponent, ioNodes.Count - _maxNodePerComponent);
        }
    }
}
