/*
 * Finds groups of axis segments whose expanded boxes share a common convex region, and turns each
 * group into a graph node. FindAllIntersections stores the axes in thread-static state and
 * precomputes which pairs intersect. It then grows polygons one segment index at a time, clipping
 * the current region against the next axis box with IntersectConvexPolygons, and drops any group
 * that is a subset of a larger one. BuildNode later places a center with OptimizeCenter, adds one
 * ray per qualifying axis and copies the lazily computed weight and probability; segments are
 * stored as indices into Axes, so Axes must still hold the list the polygons were built from.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace DraftRecognizer.Utilities
{
    public class DraftPolygon
    {
        /// <summary>
        /// Because the field is thread-static, only the thread that first runs the static
        /// initializer gets the empty list; on any other thread Axes is null until Init assigns it.
        /// </summary>
        [ThreadStatic]
        public static List<DraftSegmentGroup> Axes = new List<DraftSegmentGroup>();
        /// <summary>
        /// Symmetric matrix filled by Init with the pairwise results of IsIntersected on the axes;
        /// the diagonal is left false.
        /// </summary>
        [ThreadStatic]
        static bool[,] _mapIntersection;

        readonly PointsSet _lstPoints;
        /// <summary>
        /// Segment indices in ascending order, because FindAllIntersections offers indices in
        /// increasing order and IntersectSegment appends them; HasSubSet depends on this order.
        /// </summary>
        List<int> _lstSegments;
        /// <summary>
        /// Highest segment index already offered to this polygon; IntersectSegment rejects any
        /// index at or below it.
        /// </summary>
        int _lastChecked;
        double _area;
        double _weight;
        double _probability;

        public double Area { get { return _area; } }

        /// <summary>
        /// Zero means not yet computed, so a weight that really is zero is recomputed on every
        /// read.
        /// </summary>
        public double Weight
        {
            get
            {
                if (_weight == 0)
                    CalcWeight();

                return _weight; 
            }
        }
        public double Probability
        {
            get
            {
                if (_probability == 0)
                    CalcWeight();

                return _probability;
            }
        }
        /// <summary>
        /// With null vertices the region starts as a copy of the axis's expanded box; otherwise the
        /// given set is stored as is, not copied, so it may be shared with the parent polygon or an
        /// axis box.
        /// </summary>
        public DraftPolygon(int iSegIdx, PointsSet iVertices)
        {
            if (iVertices == null)
            {
                _lstPoints = new PointsSet(4);
                _lstPoints.AddRange(Axes[iSegIdx].ExpandedBox);
            }
            else
            {
                _lstPoints = iVertices;
            }

            _lstSegments = new List<int>();
            _lstSegments.Add(iSegIdx);
            _lastChecked = iSegIdx;

            // The area is computed once here; the weight and probability are left at zero and
            // computed on first read.
            _area = CalcArea();
            _weight = 0;
            _probability = 0;
        }
        /// <summary>
        /// Returns null for an empty region; otherwise the node's center is the vertex average
        /// refined by OptimizeCenter.
        /// </summary>
        public GraphNode BuildNode(double iMinProbability, double iMinWeight, double iIntervalExt, double iIntervalInt)
        {
            if (_lstPoints.Count == 0)
                return null;

            Point pnt = new Point(0, 0);
            foreach (Point pi in _lstPoints)
            {
                // Each coordinate is divided before summing, so this is the plain mean of the
                // vertices, not the area centroid.
                pnt.X += pi.X / _lstPoints.Count;
                pnt.Y += pi.Y / _lstPoints.Count;
            }
            pnt = OptimizeCenter(pnt);

            var newNode = new GraphNode(pnt);

            foreach (int idxSeg in _lstSegments)
            {
                // Axes at or below the probability threshold, or with no length, give the node no
                // ray.
                if (Axes[idxSeg].Probability <= iMinProbability || Axes[idxSeg].Length <= 0)
                {
                    continue;
                }

                DraftZigzagGroup zigzagLeft;
                DraftZigzagGroup zigzagRight;
                DraftZigzagGroup.GetZigzagSide(Axes[idxSeg], pnt, out zigzagLeft, out zigzagRight);

                eIntersectPoints orientationPnts = eIntersectPoints.None;
                // A zigzag group on both sides of the center makes the ray internal without
                // measuring its extent.
                if (zigzagLeft != null && zigzagRight != null)
                {
                    orientationPnts = eIntersectPoints.onInternal;
                }
                else
                {
                    // dist0 and dist1 are passed by reference through every call, so each other
                    // axis in the group can update the same pair of limits along this axis's
                    // direction.
                    double dist0 = 0;
                    double dist1 = 0;
                    foreach (int idxSeg1 in _lstSegments)
                    {
                        if (Axes[idxSeg].Id != Axes[idxSeg1].Id)
                        {
                            Axes[idxSeg].IntersectWithLine(pnt, Axes[idxSeg1], iIntervalInt, ref dist0, ref dist1);
                        }
                    }

                    orientationPnts = Axes[idxSeg].CheckSegmentOnSegment(pnt + dist0 * Axes[idxSeg].Dir, pnt + dist1 * Axes[idxSeg].Dir, iIntervalExt, iIntervalInt);

                    // A zigzag on one side turns an end hit on that side into internal, or an
                    // external result into the opposite end.
                    if (zigzagLeft != null && orientationPnts == eIntersectPoints.onPnt0)
                        orientationPnts = eIntersectPoints.onInternal;
                    else if (zigzagRight != null && orientationPnts == eIntersectPoints.onPnt1)
                        orientationPnts = eIntersectPoints.onInternal;
                    else if (zigzagLeft != null && orientationPnts == eIntersectPoints.onExternal)
                        orientationPnts = eIntersectPoints.onPnt1;
                    else if (zigzagRight != null && orientationPnts == eIntersectPoints.onExternal)
                        orientationPnts = eIntersectPoints.onPnt0;
                }
                newNode.AddRay(Axes[idxSeg], orientationPnts);
            }

            newNode.Weight = Weight;
            newNode.Probability = Probability;
            // The geometric-mean probability is scaled by a factor taken from the finished node.
            newNode.Probability *= GraphNodePostProcessor.FixProbability(newNode);

            return newNode;
        }
        /// <summary>
        /// Weight is the probability-weighted sum of axis weights, and probability is the geometric
        /// mean of axis probabilities; e.g. probabilities 0.5 and 0.8 with weights 10 and 20 give
        /// weight 0.5·10 + 0.8·20 = 21 and probability √0.4 ≈ 0.632.
        /// </summary>
        void CalcWeight()
        {
            _weight = 0;
            double den = 1;
            foreach (int idxSeg in _lstSegments)
            {
                den *= Axes[idxSeg].Probability;
                _weight += Axes[idxSeg].Probability * Axes[idxSeg].Weight;
            }
            _probability = Math.Pow(den, 1.0 / _lstSegments.Count);
        }
        /// <summary>
        /// True only if every segment already in the group intersects the candidate, according to
        /// the precomputed map.
        /// </summary>
        bool IsIntersected(int iSegIdx)
        {
            foreach (int idxSeg in _lstSegments)
            {
                if (!_mapIntersection[idxSeg, iSegIdx])
                    return false;
            }
            return true;
        }
        bool IntersectSegment(int idxSeg, out DraftPolygon oNewPolygon)
        {
            oNewPolygon = null;
            // A segment already in the group cannot be added again.
            if (_lstSegments.FindIndex(x => x == idxSeg) >= 0)
                return false;

            // _lastChecked is updated before the remaining checks, so a rejected index is never
            // offered to this polygon again.
            if (_lastChecked >= idxSeg)
                return false;
            _lastChecked = idxSeg;

            if (!IsIntersected(idxSeg))
                return false;

            DraftSegmentGroup newPoly = Axes[idxSeg];
            if (newPoly.IsNotIntersectedPartial(_lstPoints))
                return false;

            // When the clip yields no points, the regions either do not overlap or one lies inside
            // the other, so containment is tested in both directions before giving up.
            PointsSet newPoints = IntersectConvexPolygons(_lstPoints, newPoly.ExpandedBox);

            if (newPoints.Count == 0)
            {
                if (IsContains(_lstPoints, newPoly.ExpandedBox))
                    newPoints = newPoly.ExpandedBox;
                else
                {
                    if (IsContains(newPoly.ExpandedBox, _lstPoints))
                        newPoints = _lstPoints;
                    else
                        return false;
                }
            }

            // The child is built with the parent's region result and then given the parent's
            // segment list plus the new index, which stays ascending because idxSeg is above
            // _lastChecked.
            oNewPolygon = new DraftPolygon(_lstSegments[0], newPoints);
            oNewPolygon._lstSegments.Clear();
            oNewPolygon._lstSegments.AddRange(_lstSegments);
            oNewPolygon._lstSegments.Add(idxSeg);
            oNewPolygon._lastChecked = idxSeg;

            return true;
        }
        /// <summary>
        /// Merge-style walk over two ascending lists: returns true when every segment of iPattern
        /// also appears in this polygon. For example, {1,3,5} contains {3,5} but not {2,3}, because
        /// 2 is skipped past at 3.
        /// </summary>
        bool HasSubSet(DraftPolygon iPattern)
        {
            int i = 0;
            int j = 0;
            while (i < _lstSegments.Count && j < iPattern._lstSegments.Count)
            {
                if (_lstSegments[i] == iPattern._lstSegments[j])
                {
                    i++;
                    j++;
                }
                else if (_lstSegments[i] < iPattern._lstSegments[j])
                {
                    i++;
                }
                else
                    return false;
            }
            return j >= iPattern._lstSegments.Count;
        }
        /// <summary>
        /// Fills both halves of the symmetric map from the upper triangle, so each unordered pair
        /// is tested once.
        /// </summary>
        static void Init(List<DraftSegmentGroup> iAxis)
        {
            Axes = iAxis;

            _mapIntersection = new bool[Axes.Count, Axes.Count];
            for (int j = 0; j < Axes.Count - 1; ++j)
            {
                for (int k = j + 1; k < Axes.Count; ++k)
                {
                    _mapIntersection[k, j] =
                    _mapIntersection[j, k] = Axes[j].IsIntersected(Axes[k]);            
                }
            }
        }
        public static List<DraftPolygon> FindAllIntersections(List<DraftSegmentGroup> iAxis)
        {
            Init(iAxis);

            List<DraftPolygon> lstFound = new List<DraftPolygon>();
            List<DraftPolygon> lstNew = new List<DraftPolygon>();

            // Step idxAxis0 adds the single-segment polygon for that axis, then offers axis
            // idxAxis0+1 to every polygon found so far. The last axis never gets its own polygon
            // and only appears through these offers.
            for (int idxAxis0 = 0; idxAxis0 < iAxis.Count - 1; ++idxAxis0)
            {
                lstFound.Add(new DraftPolygon(idxAxis0, null));

                // New polygons are collected separately and appended after the loop, because
                // lstFound cannot change while it is being enumerated.
                lstNew.Clear();
                foreach (DraftPolygon di in lstFound)   
                {
                    DraftPolygon newPoly = null;
                    if (di.IntersectSegment(idxAxis0 + 1, out newPoly))
                    {
                        lstNew.Add(newPoly);
                    }
                }

                if (lstNew.Count != 0)
                    lstFound.AddRange(lstNew);
            }

            // Single-segment polygons are dropped, and the rest are sorted by group size so that
            // any superset of a polygon can only appear after it.
            lstFound.RemoveAll(x => x._lstSegments.Count < 2);
            lstFound.Sort((x, y) => x._lstSegments.Count.CompareTo(y._lstSegments.Count));

            List<DraftPolygon> lstResult = new List<DraftPolygon>();

            for (int i = 0; i < lstFound.Count - 1; ++i)
            {
                // A polygon is kept only if no later polygon contains all of its segments. The
                // last one has nothing after it and is always kept when the list is not empty.
                if (lstFound.FindIndex(i + 1, x => x.HasSubSet(lstFound[i])) < 0)
                {
                    lstResult.Add(lstFound[i]);
                }
            }
            if (lstFound.Count > 0)
                lstResult.Add(lstFound[lstFound.Count - 1]);

            return lstResult;
        }
        /// <summary>
        /// Draws a line from the first vertex P0 of iPoly0 through the first vertex of iPoly1, and
        /// returns true when P0's two neighbouring vertices lie strictly on opposite sides of it. A
        /// collinear neighbour gives a product of zero and therefore false.
        /// </summary>
        static bool IsContains(PointsSet iPoly0, PointsSet iPoly1)
        {
            if (iPoly0.Count < 2 || iPoly1.Count < 2)
                return false;
            var P0 = iPoly0[0];
            var P1 = iPoly0.Next(0);
            var P2 = iPoly0[iPoly0.Count - 1];

            var vec = new Vector(-(iPoly1[0] - P0).Y, (iPoly1[0] - P0).X);

            return ((P1 - P0) * vec) * ((P2 - P0) * vec) < 0;
        }
        /// <summary>
        /// Returns the sign of the cross product iDir × iTested: +1 when iTested turns
        /// counter-clockwise from iDir, -1 when clockwise, 0 when collinear.
        /// </summary>
        static int IsLeft(Vector iDir, Vector iTested)
        {
            return Math.Sign((new Vector(-iDir.Y, iDir.X)) * iTested);
        }
        /// <summary>
        /// Refuses a point exactly equal to the first stored point, which tells the clipping loop
        /// that the output has closed on itself.
        /// </summary>
        static bool AddPoint(List<Point> ioPoints, Point iPnt)
        {
            if (ioPoints.Count > 0)
            {
                if ((ioPoints[0] - iPnt).LengthSquared == 0)
                    return false;
            }
            ioPoints.Add(iPnt);
            return true;
        }
        /// <summary>
        /// Clips two convex polygons by advancing one edge of each at a time. Intersection points
        /// are recorded, and vertices that lie inside the other polygon are added between them.
        /// Returns an empty set when the boundaries never cross.
        /// </summary>
        static PointsSet IntersectConvexPolygons(PointsSet iPoly0, PointsSet iPoly1)
        {
            PointsSet result = new PointsSet(iPoly0.Count + iPoly1.Count + 2);
            int idxPoly0 = 0;
            int idxPoly1 = 0;

            Point[,] buffer = new Point[2, 2];
            double distS = 0;
            double distT = 0;

            // Status 1 means no crossing has been recorded yet; vertices are only emitted once
            // status becomes 2, so inside vertices start after the first crossing.
            int status = 1;
            var lstDouble = new List<Point>(4);

            // The loop is capped at twice the total vertex count, so it ends even if the output
            // never closes.
            for (int i = 0; i < 2 * (iPoly0.Count + iPoly1.Count); ++i)
            {
                // get simples
                buffer[0, 0] = iPoly0[idxPoly0];
                buffer[0, 1] = iPoly0.Next(idxPoly0);
                Vector dir0 = buffer[0, 1] - buffer[0, 0];

                buffer[1, 0] = iPoly1[idxPoly1];
                buffer[1, 1] = iPoly1.Next(idxPoly1);
                Vector dir1 = buffer[1, 1] - buffer[1, 0];

                // Zero-length edges are skipped before intersecting, because a zero direction
                // cannot be intersected or given a side.
                if (dir1.Length == 0)
                    idxPoly1 = iPoly1.NextIndex(idxPoly1);
                else if (dir0.Length == 0)
                    idxPoly0 = iPoly0.NextIndex(idxPoly0);
                else if (DraftSegment.IntersectSegments(buffer[1, 0] - buffer[0, 0], dir0, 1, dir1, 1, out distS, out distT))
                {
                    // distS is the parameter along edge 0 and distT along edge 1, with (0,1]
                    // meaning on the edge. When both fall outside, the edges do not meet, and the
                    // edge that lags behind is advanced.
                    if (distT <= 0 || 1 < distT)
                    {
                        if (distS <= 0 || 1 < distS)
                        {
                            if (0 <= IsLeft(dir0, buffer[1, 1] - buffer[0, 0]))
                                idxPoly0 = iPoly0.NextIndex(idxPoly0);
                            else
                                idxPoly1 = iPoly1.NextIndex(idxPoly1);
                            continue;
                        }
                    }

                    if (0 < distS && distS <= 1 && 0 < distT && distT <= 1)// normal point
                    {
                        Point pnt = buffer[0, 0] + distS * dir0;
                        if (!AddPoint(result, pnt))
                            break;
                        status = 2;
                        
                        // After a crossing, the edge whose end point lies on the inner side of the
                        // other edge is advanced. When both side tests give zero, edge 0 is
                        // advanced.
                        if (0 < IsLeft(dir0, buffer[1, 1] - buffer[0, 0]))
                        {
                            idxPoly0 = iPoly0.NextIndex(idxPoly0);
                        }
                        else if (0 > IsLeft(dir0, buffer[1, 1] - buffer[0, 0]))
                        {
                            idxPoly1 = iPoly1.NextIndex(idxPoly1);
                        }
                        else if (0 > IsLeft(dir1, buffer[0, 1] - buffer[1, 0]))
                        {
                            idxPoly0 = iPoly0.NextIndex(idxPoly0);
                        }
                        else if (0 < IsLeft(dir1, buffer[0, 1] - buffer[1, 0]))
                        {
                            idxPoly1 = iPoly1.NextIndex(idxPoly1);
                        }
                        else
                            idxPoly0 = iPoly0.NextIndex(idxPoly0);
                    }
                    else if (1 < distS && 0 < distT && distT <= 1)
                    {
                        // The crossing lies beyond the end of edge 0 but on edge 1, so edge 0's
                        // end vertex is emitted only after output has started and only if edge 1's
                        // end is to its left.
                        if (status == 2 && 0 < IsLeft(dir0, buffer[1, 1] - buffer[0, 0]))
                            if (!AddPoint(result, buffer[0, 1]))
                                break;
                        idxPoly0 = iPoly0.NextIndex(idxPoly0);
                    }
                    else if (1 < distT && 0 < distS && distS <= 1)
                    {
                        // Same rule with the roles swapped: edge 1's end vertex is emitted when it
                        // lies left of edge 0.
                        if (status == 2 && 0 < IsLeft(dir1, buffer[0, 1] - buffer[1, 0]))
                            if (!AddPoint(result, buffer[1, 1]))
                                break;
                        idxPoly1 = iPoly1.NextIndex(idxPoly1);
                    }
                    else if (0 < IsLeft(dir0, buffer[1, 1] - buffer[0, 0]))
                        idxPoly0 = iPoly0.NextIndex(idxPoly0);
                    else if (0 > IsLeft(dir0, buffer[1, 1] - buffer[0, 0]))
                        idxPoly1 = iPoly1.NextIndex(idxPoly1);
                    else
                        idxPoly0 = iPoly0.NextIndex(idxPoly0);
                }
                else
                {
                    // With no intersection result, the side of edge 1's end point relative to edge
                    // 0 decides which edge advances; zero falls through to the collinear case.
                    if (0 < IsLeft(dir0, buffer[1, 1] - buffer[0, 0]))
                        idxPoly0 = iPoly0.NextIndex(idxPoly0);
                    else if (0 > IsLeft(dir0, buffer[1, 1] - buffer[0, 0]))
                        idxPoly1 = iPoly1.NextIndex(idxPoly1);
                    else
                    {
                        // Collinear edges: the endpoints are projected onto dir0, as lengths along
                        // it, and every endpoint that falls within the other edge is collected as
                        // an overlap point.
                        double lenDir0 = dir0.Length;
                        double s0 = dir0 * (buffer[1, 0] - buffer[0, 0]) / lenDir0;
                        double s1 = dir0 * (buffer[1, 1] - buffer[0, 0]) / lenDir0;
                        lstDouble.Clear();
                        // Example: edge 0 from (0,0) to (2,0) and edge 1 from (3,0) to (1,0) give
                        // s0 = 3 and s1 = 1, so (2,0) and (1,0) are collected; (0,0) is not,
                        // because s0·s1 > 0.
                        if (s0 * s1 <= 0)
                            lstDouble.Add(buffer[0, 0]);
                        if ((s0 - lenDir0) * (s1 - lenDir0) <= 0)
                            lstDouble.Add(buffer[0, 0] + dir0);
                        if (0 < s0 && s0 < lenDir0)
                            lstDouble.Add(buffer[1, 0]);
                        if (0 < s1 && s1 < lenDir0)
                            lstDouble.Add(buffer[1, 1]);

                        // Duplicates are searched for only from the last stored point onward, with
                        // a 0.01 tolerance.
                        int rdx = result.Count - 1;
                        if (rdx < 0) rdx = 0;
                        foreach (Point di in lstDouble)
                        {
                            status = 2;
                            if (result.Count == 0)
                            {
                                if (!AddPoint(result, di))
                                    return result;
                            }
                            else
                            {
                                int j = rdx;
                                for (; j < result.Count; j++)
                                    if ((result[j] - di).Length <= 0.01) break;
                                if (j >= result.Count)
                                {
                                    if (!AddPoint(result, di))
                                        return result;
                                }
                            }
                        }

                        // Whichever edge reaches further along dir0 is kept; in the example above
                        // s0 = 3 ≥ 2, so edge 0 advances.
                        if (s0 >= lenDir0 || s1 >= lenDir0)
                            idxPoly0 = iPoly0.NextIndex(idxPoly0);
                        else
                            idxPoly1 = iPoly1.NextIndex(idxPoly1);
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Solves the 2×2 normal equations for the point p that minimizes the probability-weighted
        /// sum of (n·p + d)² over the group's axes. Here n is the unit normal of each axis and d is
        /// CalcDistanceOY at the origin. iStart is only the fallback.
        /// </summary>
        public Point OptimizeCenter(Point iStart)
        {
            List<DraftSegmentGroup> axis = new List<DraftSegmentGroup>();
            foreach (int idxSeg in _lstSegments)
            {
                axis.Add(Axes[idxSeg]);
            }

            double[] A = new double[3] { 0, 0, 0 };
            double[] B = new double[3] { 0, 0, 0 };

            Point pnt = new Point(0, 0);

            foreach (var axi in axis)
            {
                double x = -(axi.P1 - axi.P0).Y;
                double y = (axi.P1 - axi.P0).X;

                Vector norm1 = new Vector(x, y);
                // A zero-length axis keeps a zero normal, so it adds nothing to the sums.
                if (norm1.Length != 0)
                    norm1.Normalize();
                x = norm1.X;
                y = norm1.Y;

                double d1 = axi.CalcDistanceOY(pnt);

                // Example: two axes with probability 1 and normals (1,0) and (0,1) give A = [1, 0,
                // d_a] and B = [0, 1, d_b], so the result is (-d_a, -d_b).
                A[0] += x * x * axi.Probability;
                A[1] += x * y * axi.Probability;
                A[2] += x * d1 * axi.Probability;

                B[0] += y * x * axi.Probability;
                B[1] += y * y * axi.Probability;
                B[2] += y * d1 * axi.Probability;
            }

            if (A[0] == 0 && A[1] == 0)
                return iStart;

            // A zero determinant, as when all axes are parallel, leaves the system without a
            // unique solution, and iStart is returned.
            double den = A[0] * B[1] - B[0] * A[1];

            if (den != 0)
            {
                double newX = (A[1] * B[2] - B[1] * A[2]) / den;
                double newY = (-A[0] * B[2] + B[0] * A[2]) / den;
                return new Point(newX, newY);
            }
            else
                return iStart;
        }
        /// <summary>
        /// Fan triangulation from vertex 0 with the cross-product formula; the absolute value makes
        /// vertex winding irrelevant. For the unit square (0,0),(1,0),(1,1),(0,1) the two cross
        /// products are 1 and 1, giving area 1. Fewer than three vertices give 0.
        /// </summary>
        private double CalcArea()
        {
            double area = 0;
            if (_lstPoints.Count < 3)
                return 0;

            var Vec0 = _lstPoints[1] - _lstPoints[0];
            for (int i = 2; i < _lstPoints.Count; i++)
            {
                var Vec1 = _lstPoints[i] - _lstPoints[0];
                area += Vector.CrossProduct(Vec0, Vec1);
                Vec0 = Vec1;
            }
            return Math.Abs(area / 2);
        }
    }
}
