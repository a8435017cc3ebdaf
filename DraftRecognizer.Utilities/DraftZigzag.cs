/*
 * Finds zigzag marks in a segment graph and turns each one into a DraftZigzagGroup.
 * CheckAllSegments tries every graph segment as the middle stroke of a zigzag. CheckSegment walks
 * outward from both ends of that segment, picking a sharply turning short stroke, then a straight
 * continuation, then a pair of parallel strokes found through the pixel table, and records them in
 * a ZigzagItem. Each stage returns false at its first failed test. Accepted items go to
 * GenerateGroup, and the groups collect in a list that GetZigzagSegments returns.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace DraftRecognizer.Utilities
{
    public class DraftZigzag
    {
        /// <summary>
        /// Copied into the Probability of every group that GenerateGroup builds.
        /// </summary>
        private const double _priority = 0.9;
        /// <summary>
        /// Turns at a node smaller than this many degrees are too shallow for getZeroSegment's
        /// sharp stroke.
        /// </summary>
        public const double limitAcuteAngle = 90;
        public const double limitObtuseAngle = 90;
        /// <summary>
        /// Tolerance in degrees for treating two directions as the same line, and also the margin
        /// below 180 that counts as a full reversal.
        /// </summary>
        public const double limitSameAngle = 5;
        /// <summary>
        /// Ideal turn for the sharp stroke: getZeroSegment picks the candidate whose turn is
        /// closest to this.
        /// </summary>
        public const double bestAcuteAngle = 150;
        public const double bestObtuseAngle = 60;
        /// <summary>
        /// Upper bound on the pixel search radius in getSecondSegmentNodes.
        /// </summary>
        public const double limitRadius = 30;

        protected IncidenceGraph _graph;
        protected PixelTable _pixelTable;
        /// <summary>
        /// Filled by CheckAllSegments; each call appends to it and nothing here clears it.
        /// </summary>
        protected List<DraftSegmentGroup> _zigzagSegments;

        public DraftZigzag(IncidenceGraph iGraph, PixelTable iPixelTable)
        {
            _graph = iGraph;
            _pixelTable = iPixelTable;

            _zigzagSegments = new List<DraftSegmentGroup>();
        }

        #region PROTECTED METHODS

        /// <summary>
        /// Signed angle in degrees, in (-180, 180], from the direction node0→node1 to the direction
        /// node2→node3, as Vector.AngleBetween gives it; 0 means the same direction and ±180 means
        /// opposite directions.
        /// </summary>
        protected double getAngle(int iNode0, int iNode1, int iNode2, int iNode3)
        {
            Point p_0 = _graph.getNodePoint(iNode0);
            Point p_1 = _graph.getNodePoint(iNode1);
            Point p_2 = _graph.getNodePoint(iNode2);
            Point p_3 = _graph.getNodePoint(iNode3);

            Vector v_0 = p_1 - p_0;
            Vector v_1 = p_3 - p_2;

            return Vector.AngleBetween(v_0, v_1);
        }

        /// <summary>
        /// Turn at iNode1 between arriving from iNode0 and going on to iNode2: 0 is straight on,
        /// and near ±180 is doubling back.
        /// </summary>
        protected double getAngle(int iNode0, int iNode1, int iNode2)
        {
            return getAngle(iNode0, iNode1, iNode1, iNode2);
        }

        /// <summary>
        /// Among the node's other segments, picks the one that turns back sharply from
        /// iPreviousSegment, with a turn of magnitude 90 to 175 and as close to 150 as possible;
        /// returns -1 when none qualifies. Example: arriving from (0,0) at a node at (10,0), a
        /// neighbour at (5,3) turns about 149 degrees and scores about 1.
        /// </summary>
        protected int getZeroSegment(int iNode, int iPreviousSegment)
        {
            int nbSeg = _graph.getNodeNbSegments(iNode);
            double minDif = 360;
            int minIdx = -1;

            for (int i = 0; i < nbSeg; i++)
            {
                int segIdx = _graph.getNodeSegmentIdx(iNode, i);

                if (segIdx == iPreviousSegment)
                    continue;

                int nextNode = _graph.getNextNode(segIdx, iNode);

                double segAngle = getAngle(_graph.getNextNode(iPreviousSegment, iNode), iNode, nextNode);

                // A turn under 90 is too close to going straight on, and a turn over 175 runs back
                // along the previous segment.
                if (Math.Abs(segAngle) < limitAcuteAngle || Math.Abs(segAngle) > 180 - limitSameAngle)
                    continue;

                // Turns either way are scored alike, as they are rejected alike above.
                double segDif = Math.Abs(Math.Abs(segAngle) - bestAcuteAngle);

                if (segDif < minDif)
                {
                    minDif = segDif;
                    minIdx = segIdx;
                }
            }

            return minIdx;
        }

        /// <summary>
        /// Picks the segment at iNode that carries on straight, within limitSameAngle, along the
        /// line from iOtherSideNode through iNode, preferring the straightest one; returns -1 if
        /// there is none.
        /// </summary>
        protected int getFirstSegment(int iNode, int iOtherSideNode)
        {
            int nbSeg = _graph.getNodeNbSegments(iNode);
            double minDif = 360;
            int minIdx = -1;

            for (int i = 0; i < nbSeg; i++)
            {
                int segIdx = _graph.getNodeSegmentIdx(iNode, i);
                int otherNode = _graph.getNextNode(segIdx, iNode);

                double segDif = Math.Abs(getAngle(iOtherSideNode, iNode, otherNode));

                if (segDif > limitSameAngle)
                    continue;

                if (segDif < minDif)
                {
                    minDif = segDif;
                    minIdx = segIdx;
                }
            }

            return minIdx;
        }

        /// <summary>
        /// Picks the neighbouring segment other than iPreviousSegment with the largest length times
        /// thickness. The comparison is strict against a starting value of 0, so a segment scoring
        /// 0 is never picked, and -1 comes back when no segment scores above 0.
        /// </summary>
        protected int getSecondSegmentFromNode(int iNode, int iPreviousSegment)
        {
            int nbSeg = _graph.getNodeNbSegments(iNode);
            double maxCriteria = 0;
            int maxIdx = -1;

            for (int i = 0; i < nbSeg; i++)
            {
                int segIdx = _graph.getNodeSegmentIdx(iNode, i);

                if (segIdx == iPreviousSegment)
                    continue;

                DraftSegment seg = _graph.getSegment(segIdx);

                double segLength = seg.Length;
                double segThickness = seg.Thickness;
                double criteria = segLength * segThickness;

                if (criteria > maxCriteria)
                {
                    maxCriteria = criteria;
                    maxIdx = segIdx;
                }

            }

            return maxIdx;
        }

        /// <summary>
        /// When iNode itself yields nothing, retries from the node that getClosestNode returns for
        /// it, given the previous segment's length. iNode moves to that node only when the retry
        /// finds a segment, so a result of -1 leaves the caller's node unchanged.
        /// </summary>
        protected int getSecondSegment(ref int iNode, int iPreviousSegment)
        {
            int maxIdx = getSecondSegmentFromNode(iNode, iPreviousSegment);

            if (maxIdx == -1) // Branched node
            {
                DraftSegment prevSeg = _graph.getSegment(iPreviousSegment);
                int other = _graph.getClosestNode(iNode, prevSeg.Length);

                if (other == -1)
                    return -1;

                maxIdx = getSecondSegmentFromNode(other, iPreviousSegment);

                if (maxIdx == -1)
                    return -1;

                iNode = other;
            }

            return maxIdx;
        }

        /// <summary>
        /// Looks for the last pair of strokes: one segment near node[2,0] and one near node[2,1],
        /// roughly parallel or antiparallel, whose outward vectors project onto segment[1,0] with
        /// the same sign. Each candidate end scores the absolute value of projection times
        /// thickness, divided by its gap to the node (with gaps under 1 counted as 1). The pair
        /// with the largest total fills segment[2,*], puts the near ends in node[2,*] and the far
        /// ends in node[3,*], and succeeds only if that total reaches 1.
        /// </summary>
        protected bool getSecondSegmentNodes(ref ZigzagItem iItem)
        {
            DraftSegment prevSeg = _graph.getSegment(iItem.segment[1, 0]);
            // The search radius never exceeds the previous stroke's length or limitRadius.
            double searchRadius = Math.Min(limitRadius, prevSeg.Length);

            // Both points are read before the loops, so the later overwrites of node[2,*] do not
            // shift the search.
            Point node_20 = _graph.getNodePoint(iItem.node[2, 0]);
            List<int> closePixels0 = _pixelTable.getClosePoints(node_20, searchRadius);

            Point node_21 = _graph.getNodePoint(iItem.node[2, 1]);
            List<int> closePixels1 = _pixelTable.getClosePoints(node_21, searchRadius);

            double posCriteria = 0;

            for (int i = 0; i < closePixels0.Count; i++)
            {
                // Pixel indices are halved to get segment indices, so indices 2k and 2k+1 both map
                // to segment k.
                int segIdx = closePixels0[i] / 2;
                if (segIdx == iItem.segment[1, 0])
                    continue;

                DraftSegment candidateSeg0 = _graph.getSegment(segIdx);

                // Orients the candidate from its end nearer node_20 (first0 is true when that end
                // is P1) to its far end.
                bool first0 = (candidateSeg0.P1 - node_20).Length < (candidateSeg0.P0 - node_20).Length;
                Vector stop0 = first0 ? candidateSeg0.P0 - candidateSeg0.P1 : candidateSeg0.P1 - candidateSeg0.P0;

                double dis0 = first0 ? (candidateSeg0.P1 - node_20).Length : (candidateSeg0.P0 - node_20).Length;

                // Drops a candidate whose near end is at least the candidate's own length away
                // from the node.
                if (dis0 >= stop0.Length)
                    continue;

                // Example: a projection of 10, a thickness of 2 and a gap of 4 give 20 / 4 = 5.
                double op0 = prevSeg.GetOrthProjection(stop0);
                double prod0 = Math.Abs(op0 * candidateSeg0.Thickness);
                double critEnd0 = prod0 / Math.Max(1, dis0);

                for (int j = 0; j < closePixels1.Count; j++)
                {
                    int otherIdx = closePixels1[j] / 2;
                    if (otherIdx == iItem.segment[1, 1])
                        continue;

                    DraftSegment candidateSeg1 = _graph.getSegment(otherIdx);

                    // Passes only angle differences up to 5, from 175 to 185, or 355 and above,
                    // meaning the two candidates are parallel or antiparallel.
                    double dif = Math.Abs(candidateSeg0.Angle - candidateSeg1.Angle);
                    if (dif > limitSameAngle && dif < 180 - limitSameAngle)
                        continue;

                    if (dif > 180 + limitSameAngle && dif < 360 - limitSameAngle)
                        continue;

                    bool first1 = (candidateSeg1.P1 - node_21).Length < (candidateSeg1.P0 - node_21).Length;
                    // stop0 is reused here to hold the second candidate's outward vector.
                    stop0 = first1 ? candidateSeg1.P0 - candidateSeg1.P1 : candidateSeg1.P1 - candidateSeg1.P0;

                    double dis1 = first1 ? (candidateSeg1.P1 - node_21).Length : (candidateSeg1.P0 - node_21).Length;

                    if (dis1 >= stop0.Length)
                        continue;

                    double op1 = prevSeg.GetOrthProjection(stop0);

                    // A zero projection on either side also rejects the pair.
                    if (op0 * op1 <= 0) // Must be in the same direction
                        continue;

                    // Continuing the example: a projection of 8, a thickness of 2 and a gap of 0.5
                    // give 16 / 1 = 16, so the pair scores 5 + 16 = 21.
                    prod0 = Math.Abs(op1 * candidateSeg1.Thickness);
                    // Each pair is scored afresh: the first side's score plus this candidate's.
                    double critPair = critEnd0 + prod0 / Math.Max(1, dis1);

                    if (critPair <= posCriteria)
                        continue;

                    posCriteria = critPair;
                    iItem.segment[2, 0] = segIdx;
                    iItem.segment[2, 1] = otherIdx;
                    // first0 being true means P1 is the near end, so segment node 1 becomes
                    // node[2,0] and node 0 becomes node[3,0]; the second side works the same way.
                    iItem.node[2, 0] = first0 ? _graph.getSegmentNode1(segIdx) : _graph.getSegmentNode0(segIdx);
                    iItem.node[2, 1] = first1 ? _graph.getSegmentNode1(otherIdx) : _graph.getSegmentNode0(otherIdx);
                    iItem.node[3, 0] = first0 ? _graph.getSegmentNode0(segIdx) : _graph.getSegmentNode1(segIdx);
                    iItem.node[3, 1] = first1 ? _graph.getSegmentNode0(otherIdx) : _graph.getSegmentNode1(otherIdx);
                }
            }

            // A best total above 0 but below 1 has already overwritten the item's fields, yet the
            // method still reports failure.
            return posCriteria >= 1f;
        }

        /// <summary>
        /// Accepts the small segment when its length lies between a third of iSegment's length and
        /// that full length, both ends included; for a segment 30 long, that is 10 to 30.
        /// </summary>
        protected bool checkLengths(int iSegment, int iSmallSegment)
        {
            double lengthSeg = _graph.getSegment(iSegment).Length;
            double lengthSmallSeg = _graph.getSegment(iSmallSegment).Length;

            if (lengthSmallSeg > lengthSeg || 3 * lengthSmallSeg < lengthSeg)
                return false;

            return true;
        }

        /// <param name="iNode00">Left side Node of Segment</param>
        /// <param name="iNode01">Right side Node of Segment</param>
        /// <param name="iNode10">Node at other side of Left Node</param>
        /// <param name="iNode11">Node at other side of Right Node</param>
        protected bool checkCrossProduct(int iNode00, int iNode01, int iNode10, int iNode11)
        {
            // The two cross products have opposite signs only when the outer nodes lie on opposite
            // sides of the segment's line; a node exactly on the line gives 0 and fails the test.
            Point node00 = _graph.getNodePoint(iNode00);
            Point node01 = _graph.getNodePoint(iNode01);

            Point node10 = _graph.getNodePoint(iNode10);
            Point node11 = _graph.getNodePoint(iNode11);

            Vector vect_0 = node01 - node00;
            Vector vect_1 = node10 - node00;
            Vector vect_2 = node11 - node00;

            double crossProd1 = Vector.CrossProduct(vect_0, vect_1);
            double crossProd2 = Vector.CrossProduct(vect_0, vect_2);

            if (crossProd1 * crossProd2 >= 0)
                return false;

            return true;
        }

        /// <summary>
        /// Passes when the directions from node0 to node1 and from node0 to node2 both lie within
        /// limitSameAngle of the direction from node0 to node3, so all four points line up from
        /// node0.
        /// </summary>
        protected bool checkOnLine(int iNode0, int iNode1, int iNode2, int iNode3)
        {
            Point node0 = _graph.getNodePoint(iNode0);
            Point node1 = _graph.getNodePoint(iNode1);

            Point node2 = _graph.getNodePoint(iNode2);
            Point node3 = _graph.getNodePoint(iNode3);

            Vector vect_01 = node1 - node0;

            Vector vect_02 = node2 - node0;
            Vector vect_03 = node3 - node0;

            double min_0 = Math.Abs(Vector.AngleBetween(vect_03, vect_01));
            double min_1 = Math.Abs(Vector.AngleBetween(vect_03, vect_02));

            if (min_0 > limitSameAngle)
                return false;

            if (min_1 > limitSameAngle)
                return false;

            return true;
        }

        /// <summary>
        /// The two directions pass when they differ by less than limitSameAngle either way.
        /// </summary>
        protected bool checkLastAngle(int iNode0, int iNode1, int iNode2, int iNode3)
        {
            // Opposite directions give about ±180 and fail.
            double angle = getAngle(iNode0, iNode1, iNode2, iNode3);

            return (Math.Abs(angle) < limitSameAngle);
        }

        #endregion

        #region PUBLIC METHODS

        /// <summary>
        /// Tries iSegment as the middle stroke. In oItem, row 0 holds the segment's two end nodes
        /// and the sharp strokes leaving them, row 1 their far nodes and straight continuations,
        /// and rows 2 and 3 the final parallel pair and its ends; column 0 follows the segment's
        /// node 0 and column 1 its node 1. On failure, oItem is left partly filled.
        /// </summary>
        public bool CheckSegment(int iSegment, out ZigzagItem oItem)
        {
            oItem = new ZigzagItem();

            for (int i1 = 0; i1 < 2; i1++)
            {
                oItem.node[0, i1] = _graph.getSegmentNode(iSegment, i1);
                oItem.segment[0, i1] = getZeroSegment(oItem.node[0, i1], iSegment);

                if (oItem.segment[0, i1] == -1)
                    return false;

                if (!checkLengths(iSegment, oItem.segment[0, i1]))
                    return false;

                oItem.node[1, i1] = _graph.getNextNode(oItem.segment[0, i1], oItem.node[0, i1]);
            }

            // The two sharp strokes must leave towards opposite sides of the middle segment, which
            // gives the zigzag its Z shape.
            if (!checkCrossProduct(oItem.node[0, 0], oItem.node[0, 1], oItem.node[1, 0], oItem.node[1, 1]))
                return false;

            for (int i1 = 0; i1 < 2; i1++)
            {
                // Each continuation follows the line from the other side's row-1 node, so both
                // extend the line that joins node[1,0] and node[1,1].
                oItem.segment[1, i1] = getFirstSegment(oItem.node[1, i1], oItem.node[1, 1 - i1]);

                if (oItem.segment[1, i1] == -1)
                    return false;

                oItem.node[2, i1] = _graph.getNextNode(oItem.segment[1, i1], oItem.node[1, i1]);
            }

            // The far nodes of both continuations must sit on that same line.
            if (!checkOnLine(oItem.node[2, 0], oItem.node[1, 0], oItem.node[1, 1], oItem.node[2, 1]))
                return false;

            if (!getSecondSegmentNodes(ref oItem))
                return false;

            // The two final strokes must point the same way, within limitSameAngle.
            if (!checkLastAngle(oItem.node[2, 0], oItem.node[3, 0], oItem.node[2, 1], oItem.node[3, 1]))
                return false;

            return true;
        }

        /// <summary>
        /// Builds a group whose base is the midpoint of node[2,0] and node[2,1] and whose tip lies
        /// along the bisector of the two final strokes, as far out as the longer stroke. Example:
        /// node[2,*] at (0,0) and (10,0) and node[3,*] at (0,6) and (10,4) give base (5,0), dis 6,
        /// widthDis 5 and tip (5,6).
        /// </summary>
        public DraftSegmentGroup GenerateGroup(ZigzagItem iItem, List<DraftSegment> iSubSegments, Color iColor)
        {
            Point node_20_pos = _graph.getNodePoint(iItem.node[2, 0]);
            Point node_21_pos = _graph.getNodePoint(iItem.node[2, 1]);

            Vector baseVector = node_21_pos - node_20_pos;
            Point basePnt = node_20_pos + 0.5 * baseVector;

            Point node_30_pos = _graph.getNodePoint(iItem.node[3, 0]);
            Point node_31_pos = _graph.getNodePoint(iItem.node[3, 1]);

            Vector vect_30 = node_30_pos - node_20_pos;
            Vector vect_31 = node_31_pos - node_21_pos;

            double dis = Math.Max(vect_30.Length, vect_31.Length);
            double widthDis = (vect_30.Length + vect_31.Length) / 2;

            vect_30.Normalize();
            vect_31.Normalize();

            // For items that CheckSegment accepted, the final strokes point nearly the same way,
            // so this sum is far from zero before it is normalised.
            Vector ledgVect = vect_30 + vect_31;
            ledgVect.Normalize();

            Point top30 = basePnt + dis * ledgVect;

            DraftZigzagGroup zigzagGroup = new DraftZigzagGroup(basePnt);

            // The group's thickness is twice that of segment[1,0].
            zigzagGroup.Initialize(basePnt, top30, 2 * _graph.getSegment(iItem.segment[1, 0]).Thickness);

            DraftSegment node_20_seg = _graph.getSegment(iItem.segment[1, 0]);
            DraftSegment node_21_seg = _graph.getSegment(iItem.segment[1, 1]);

            // The box covers both continuation segments and the group's own P0 and P1, and is then
            // widened by 2.
            zigzagGroup.SetBoundingBox(new Point[6] { node_20_seg.P0, node_20_seg.P1, node_21_seg.P0, node_21_seg.P1, zigzagGroup.P0, zigzagGroup.P1 });
            zigzagGroup.SetExpandedBoundingBox(2);
            zigzagGroup.SetColor(iColor);
            zigzagGroup.Probability = _priority;
            // Example: a thickness of 4 and a widthDis of 5 give a weight of 80.
            zigzagGroup.Weight = zigzagGroup.Thickness * zigzagGroup.Thickness * widthDis;

            return zigzagGroup;
        }

        public void CheckAllSegments()
        {
            // Four opaque reds whose green and blue rise by 64 per step (0, 64, 128, 192), each
            // one lighter than the last.
            Color[] auxColors = new Color[4];

            for (byte i2 = 0; i2 < 4; i2++)
            {
                auxColors[i2].A = 255;
                auxColors[i2].R = 255;
                auxColors[i2].G = (byte)(i2 * 64);
                auxColors[i2].B = (byte)(i2 * 64);
            }

            // Each segment index is tried as a middle stroke, independently of any earlier finds.
            for (int i = 0; i < _graph.getNbSegments(); i++)
            {
                if (!CheckSegment(i, out ZigzagItem item))
                    continue;

                // Sub-segment copies are twice as thick: the middle segment gets the first colour,
                // and rows 0 to 2 of the item get colours 1 to 3.
                List<DraftSegment> subSegments = new List<DraftSegment>();

                DraftSegment firstSeg = _graph.getSegment(i);
                DraftSegment auxSeg = new DraftSegment(firstSeg.P0, firstSeg.P1, 2 * firstSeg.Thickness, auxColors[0]);

                subSegments.Add(auxSeg);

                for (int i5 = 0; i5 < 3; i5++)
                    for (int i6 = 0; i6 < 2; i6++)
                    {
                        firstSeg = _graph.getSegment(item.segment[i5, i6]);
                        auxSeg = new DraftSegment(firstSeg.P0, firstSeg.P1, 2 * firstSeg.Thickness, auxColors[i5 + 1]);

                        subSegments.Add(auxSeg);
                    }

                DraftSegmentGroup grp = GenerateGroup(item, subSegments, auxColors[0]);
                _zigzagSegments.Add(grp);
            }
        }

        /// <summary>
        /// Returns the live list, not a copy.
        /// </summary>
        public List<DraftSegmentGroup> GetZigzagSegments()
        {
            return _zigzagSegments;
        }

        #endregion
    }
}
