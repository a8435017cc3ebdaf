using System;
using System.Linq;
using System.Windows;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Module that supply incidence graph determination algorythm
/// 1) IncidenceGraph
/// 2) IncidenceGraph3
/// </summary>
namespace DraftRecognizer.Utilities
{
    /// <summary>
    /// Build the incidence graph where nodes are either segment vertices (vertex nodes), or segment intersections (edge nodes) or a segment vertex + an intersection (mixed nodes). Computation uses the fast union-find algorythm.
    /// </summary>
    public class IncidenceGraph
    {
        /// <summary>
        /// Default tolerance
        /// </summary>
        private const double IncidenceGraphTolerance = 1.0;

        /// <summary>
        /// Draft segments
        /// </summary>
        protected List<DraftSegment> _segments;

        /// <summary>
        /// List of end point of segments, order from small to large point (by x-coordinate, then by y-coordinate)
        /// </summary>
        protected List<PointItem> _points;

        /// <summary>
        /// List of nodes, each node is a list of point index
        /// </summary>
        protected List<List<int>> _nodes;

        /// <summary>
        /// For each segment idx, node index of p0
        /// </summary>
        protected int[] _segmentNode0;

        /// <summary>
        /// For each segment idx, node index of p1
        /// </summary>
        protected int[] _segmentNode1;

        /// <summary>
        /// For each node idx, component index
        /// </summary>
        protected int[] _nodeComponent;

        /// <summary>
        /// For each segment idx, component index
        /// </summary>
        protected int[] _segmentComponent;

        /// <summary>
        /// List of node lists for each component
        /// </summary>
        protected List<List<int>> _componentNodes;

        /// <summary>
        /// List of segment lists for each component
        /// </summary>
        protected List<List<int>> _componentSegments;

        /// <summary>
        /// Tolerance distance for node closeness
        /// </summary>
        protected double _tolerance;

        public IncidenceGraph()
        {
            _segments = new List<DraftSegment>();
            _points = new List<PointItem>();
            _nodes = new List<List<int>>();
            _componentNodes = new List<List<int>>();
            _componentSegments = new List<List<int>>();
            _tolerance = IncidenceGraphTolerance;
        }

        /// <summary>
        /// Add segments
        /// </summary>
        /// <param name="iSeg">Table for segments</param>
        public void AddSegments(List<DraftSegment> iSeg)
        {
            _segments.AddRange(iSeg);
        }

        /// <summary>
        /// Set tolerance
        /// </summary>
        /// <param name="iTolerance">Tolerance distance</param>
        public void setTolerance(double iTolerance)
        {
            _tolerance = iTolerance;
        }

        /// <summary>
        /// Get tolerance
        /// </summary>
        /// <returns>Tolerance distance</returns>
        public double getTolerance()
        {
            return _tolerance;
        }

        /// <summary>
        /// Creates incidence graph using fast union-find algorithm
        /// </summary>
        public virtual void createGraph()
        {
            // The graph is built once; a second call returns at once, so segments added afterwards
            // are ignored.
            if (_nodes.Count > 0)
            {
                return;
            }

            // Every segment contributes two points, so point index 2*i is P0 of segment i and
            // 2*i+1 is its P1; the whole class decodes with /2 and %2.
            int nPoints = 2 * _segments.Count;

            for (int i = 0; i < _segments.Count; i++)
            {
                _points.Add(new PointItem(_segments[i].P0, 2 * i));
                _points.Add(new PointItem(_segments[i].P1, 2 * i + 1));
            }

            // The sweep below only looks back at points whose X lies within tolerance, so the list
            // must be in X order before any union is done.
            _points.Sort(new PointItemCompareX());

            List<int> parents = new List<int>(nPoints);
            List<int> ranks = new List<int>(nPoints);

            for (int i = 0; i < nPoints; i++)
            {
                parents.Add(i);
                ranks.Add(0);
                // Only points already placed (index below i) with X no less than X[i] - tolerance
                // are candidates, which keeps the scan short on wide drawings.
                int i0 = PointItem.SearchIndexXTolerance(_points, i, -_tolerance);
                for (int j = i0; j < i; j++)
                {
                    // Closeness is Euclidean and inclusive: with tolerance 1.0, points (0,0) and
                    // (0.6,0.8) are exactly 1.0 apart and still merge.
                    if (Point.Subtract(_points[i].P, _points[j].P).Length <= _tolerance)
                    {
                        // The root of i is taken fresh each time because earlier unions in this
                        // loop may have moved it.
                        int ir = GetRoot(parents, i);
                        UnionChains(parents, i, ir, j, ranks);
                    }
                }
            }

            List<int> roots = new List<int>();

            for (int i = 0; i < nPoints; i++)
            {
                if (parents[i] == i)
                {
                    roots.Add(i);
                    _nodes.Add(new List<int>());
                }
                else
                {
                    // After this pass every non-root points straight at its root, which the
                    // roots.IndexOf lookup below relies on.
                    CompressChain(parents, i, GetRoot(parents, i));
                }
            }

            _segmentNode0 = new int[_segments.Count];
            _segmentNode1 = new int[_segments.Count];

            for (int i = 0; i < nPoints; i++)
            {
                // Roots were collected in increasing index order, so node numbers follow the
                // sorted point order of each group's root.
                int j = roots.IndexOf(parents[i]);
                parents[i] = j;

                // Idx is the segment point index, not the position i in the sorted list; node
                // lists hold these indices.
                int idx = _points[i].Idx;
                _points[i].Node = j;

                _nodes[j].Add(idx);

                int segIdx = idx / 2;

                if (idx % 2 == 1)
                {
                    _segmentNode1[segIdx] = j;
                }
                else
                {
                    _segmentNode0[segIdx] = j;
                }

            }

        }

        /// <summary>
        /// Get the group root of a point
        /// </summary>
        /// <param name="iParents">Input vector containing the actual group parents of each point</param>
        /// <param name="idx">Point index</param>
        /// <returns>The group root parent index</returns>
        protected int GetRoot(List<int> iParents, int idx)
        {
            int idxu = idx;

            // Plain walk to the root with no compression; callers compress separately.
            while (idxu != iParents[idxu])
            {
                idxu = iParents[idxu];
            }

            return idxu;
        }

        /// <summary>
        /// Update the parents along the chain to the current root.
        /// </summary>
        /// <param name="ioParents">Array of parent (input/output)</param>
        /// <param name="iFrom">Point index</param>
        /// <param name="iValue">New parent</param>
        protected void CompressChain(List<int> ioParents, int iFrom, int iValue)
        {
            int idx = iFrom;

            // Every entry on the path from iFrom, including the old root, is redirected to iValue.
            while (idx != ioParents[idx])
            {
                int oldidx = ioParents[idx];
                ioParents[idx] = iValue;
                idx = oldidx;
            }

            ioParents[idx] = iValue;
        }

        /// <summary>
        /// Merges the group 0 with the group 1, update oParents and oRanks consequently
        /// </summary>
        /// <param name="ioParents">Parents of glueing tree</param>
        /// <param name="idx0">Group 0 index</param>
        /// <param name="iParent0">Group 0 parent; its group root</param>
        /// <param name="idx1">Group 1 index</param>
        /// <param name="iRanks">Vector of ranks.</param>
        protected void UnionChains(List<int> ioParents, int idx0, int iParent0, int idx1, List<int> iRanks)
        {
            int iParent1;
            int newleaf;
            int newroot;

            iParent1 = GetRoot(ioParents, idx1);
            newleaf = idx0;
            newroot = iParent1;

            // Union by rank: the lower-ranked tree goes under the higher one, and on a tie the
            // tree of idx0 goes under the root of idx1.
            if (iRanks[iParent0] > iRanks[iParent1])
            {
                newleaf = idx1;
                newroot = iParent0;
            }

            // Only a tie raises the rank of the surviving root, by one.
            if (iRanks[iParent0] == iRanks[iParent1])
            {
                iRanks[newroot] += 1;
            }

            // Only the chain from the leaf side is rewritten, so the old root of that side ends up
            // pointing at the new root.
            CompressChain(ioParents, newleaf, newroot);
        }

        /// <summary>
        /// Get the total number of nodes
        /// </summary>
        /// <returns>The number of nodes</returns>
        public int getNbNodes()
        {
            return _nodes.Count;
        }

        /// <summary>
        /// Virtual function: get the number of segments adjacent to the node
        /// </summary>
        /// <param name="iNode">Node index</param>
        /// <returns>Number of adjacent segments</returns>
        public virtual int getNodeNbSegments(int iNode)
        {
            return _nodes[iNode].Count;
        }

        /// <summary>
        /// Virtual function: get the Nth segment index of the node
        /// </summary>
        /// <param name="iNode">Node index</param>
        /// <param name="iSegment">Nth adjacent segment</param>
        /// <returns>Segment index</returns>
        public virtual int getNodeSegmentIdx(int iNode, int iSegment)
        {
            // Node entries are point indices; halving gives the segment, so a segment whose both
            // ends fall in one node appears twice.
            return _nodes[iNode][iSegment] / 2;
        }

        /// <summary>
        /// Virtual function: get the point coordinates of the node
        /// </summary>
        /// <param name="iNode">Node index</param>
        /// <returns>Node point coordinates</returns>
        public virtual Point getNodePoint(int iNode)
        {
            int idxseg;
            // The first point of the node stands for the whole node, even when merged points
            // differ by up to the tolerance.
            idxseg = _nodes[iNode][0] / 2;

            if (_nodes[iNode][0] % 2 == 1)
            {
                return _segments[idxseg].P1;
            }
            return _segments[idxseg].P0;
        }

        /// <summary>
        /// Get the number of segments
        /// </summary>
        /// <returns>Number of segments</returns>
        public int getNbSegments()
        {
            return _segments.Count;
        }

        /// <summary>
        /// Get node index of Node 0 (vertex) of segment
        /// </summary>
        /// <param name="iSegment">Segment index</param>
        /// <returns>Node 0 index</returns>
        public int getSegmentNode0(int iSegment)
        {
            return _segmentNode0[iSegment];
        }

        /// <summary>
        /// Get node index of Node 1 (vertex) of segment
        /// </summary>
        /// <param name="iSegment">Segment index</param>
        /// <returns>Node 1 index</returns>
        public int getSegmentNode1(int iSegment)
        {
            return _segmentNode1[iSegment];
        }

        /// <summary>
        /// Virtual function: get node of segment
        /// </summary>
        /// <param name="iSegment">Segment index</param>
        /// <param name="iNode">Node type: Node0 or Node1</param>
        /// <returns>Node index</returns>
        public virtual int getSegmentNode(int iSegment, int iNode)
        {

            if (iNode == 0)
            {
                return _segmentNode0[iSegment];
            }
            else if (iNode == 1)
            {
                return _segmentNode1[iSegment];
            }

            // Any node selector other than 0 or 1 gives -1.
            return -1;

        }

        /// <summary>
        /// Get the opposite segment vertex node
        /// </summary>
        /// <param name="iSegment">Segment index</param>
        /// <param name="iPreviousNode">input node index</param>
        /// <returns>opposite segment vertex node index</returns>
        public int getNextNode(int iSegment, int iPreviousNode)
        {
            // If both ends of the segment lie in iPreviousNode, P1's node is returned, which is
            // the same node.
            int idxNode = getSegmentNode0(iSegment);
            if (idxNode == iPreviousNode)
            {
                idxNode = getSegmentNode1(iSegment);
            }
            return idxNode;
        }

        /// <summary>
        /// Get segment structure
        /// </summary>
        /// <param name="iSegment">Segment index</param>
        /// <returns>DraftSegment containing both Vertex coordinates</returns>
        public DraftSegment getSegment(int iSegment)
        {
            return _segments[iSegment];
        }

        /// <summary>
        /// Get the Nth node of a node
        /// </summary>
        /// <param name="iNode">Node index</param>
        /// <param name="iN">Nth node</param>
        /// <returns>Nth node index</returns>
        public int getNodeNthNode(int iNode, int iN)
        {
            return getNextNode(getNodeSegmentIdx(iNode, iN), iNode);
        }

        /// <summary>
        /// Get the nodes of a node
        /// </summary>
        /// <param name="iNode">Node index</param>
        /// <returns>List of node indices</returns>
        public List<int> getNodeList(int iNode)
        {
            List<int> retList = new List<int>();

            for (int i = 0; i < getNodeNbSegments(iNode); i++)
            {
                int jNode = getNodeNthNode(iNode, i);
                retList.Add(jNode);
            }
            return retList;
        }

        /// <summary>
        /// Compute all the components of the graph
        /// </summary>
        public void calcComponents()
        {
            // Components are computed once; the check on both lists means
            // removeComponentSegmentList can leave the counts out of step with _nodeComponent.
            if (_componentNodes.Count > 0 || _componentSegments.Count > 0)
            {
                return;
            }

            // createGraph returns early when nodes already exist, so calling it here is harmless.
            createGraph();

            _nodeComponent = new int[_nodes.Count];

            for (int i = 0; i < _nodes.Count; i++)
            {
                _nodeComponent[i] = -1;
            }

            _segmentComponent = new int[_segments.Count];

            for (int i = 0; i < _segments.Count; i++)
            {
                _segmentComponent[i] = -1;
            }

            int iComponent = 0;

            // Breadth-first search from each unvisited node; component numbers follow the order of
            // the first node reached.
            for (int iStartNode = 0; iStartNode < _nodes.Count; iStartNode++)
            {
                if (_nodeComponent[iStartNode] == -1)
                {
                    _nodeComponent[iStartNode] = iComponent;
                    List<int> toSearch = new List<int>();
                    toSearch.Add(iStartNode);

                    _componentNodes.Add(new List<int>());
                    _componentNodes[iComponent].Add(iStartNode);

                    _componentSegments.Add(new List<int>());

                    while (toSearch.Count > 0)
                    {
                        List<int> nextSearch = new List<int>();

                        for (int iNode = 0; iNode < toSearch.Count; iNode++)
                        {
                            int iSegs = getNodeNbSegments(toSearch[iNode]);
                            for (int idx = 0; idx < iSegs; idx++)
                            {
                                int iSegment = getNodeSegmentIdx(toSearch[iNode], idx);
                                // A segment is claimed by the first component that reaches it, so
                                // each segment index appears in exactly one component list.
                                if (_segmentComponent[iSegment] == -1)
                                {
                                    _segmentComponent[iSegment] = iComponent;
                                    _componentSegments[iComponent].Add(iSegment);

                                    int iNextNode = getNextNode(iSegment, toSearch[iNode]);
                                    if (_nodeComponent[iNextNode] == -1)
                                    {
                                        _nodeComponent[iNextNode] = iComponent;
                                        _componentNodes[iComponent].Add(iNextNode);

                                        nextSearch.Add(iNextNode);
                                    }
                                }
                            }
                        }

                        toSearch = nextSearch;
                    }

                    iComponent++;
                }
            }
        }

        /// <summary>
        /// Get the closest node of a node (within a distance)
        /// </summary>
        /// <param name="iNode">Node index</param>
        /// <param name="iMaxDistance">Maximum distance to the node independent of tolerance</param>
        /// <returns>-1 if none found, otherwise the closest node index</returns>
        public int getClosestNode(int iNode, double iMaxDistance)
        {
            int idx = -1;
            double dmax = iMaxDistance;
            Point tpx = getNodePoint(iNode);
            double xmin = tpx.X - iMaxDistance;

            // Starts at the first sorted point with X at least node X minus the distance; the loop
            // stops once X passes node X plus the distance.
            int i = PointItem.SearchIndexX(_points, xmin, _points.Count);

            for (; i < _points.Count; i++)
            {
                PointItem cpx = _points[i];
                if (cpx.P.X <= tpx.X + iMaxDistance)
                {
                    if (cpx.Node != iNode)
                    {
                        double d = (cpx.P - tpx).Length;
                        // Strict comparison: a point exactly at iMaxDistance is not returned.
                        if (d < dmax)
                        {
                            dmax = d;
                            // The point's own node, which each graph sets whatever its point
                            // numbering.
                            idx = cpx.Node;
                        }
                    }
                }
                else
                {
                    break;
                }
            }

            return idx;
        }

        /// <summary>
        /// Get the number of components
        /// </summary>
        /// <returns>number of components</returns>
        public int getNbComponents()
        {
            return _componentSegments.Count;
        }

        /// <summary>
        /// Get the component index of a node
        /// </summary>
        /// <param name="iNode">Node index</param>
        /// <returns>Component index of the input node</returns>
        public int getNodeComponent(int iNode)
        {
            return _nodeComponent[iNode];
        }

        /// <summary>
        /// Get all the nodes of a component
        /// </summary>
        /// <param name="iComponent">Component index</param>
        /// <returns>List of the node belonging to the component</returns>
        public List<int> getComponentNodeList(int iComponent)
        {
            return _componentNodes[iComponent];
        }

        /// <summary>
        /// Get the component index of a segment
        /// </summary>
        /// <param name="iSegment">Segment idx</param>
        /// <returns>Component index of this segment</returns>
        public int getSegmentComponent(int iSegment)
        {
            return _segmentComponent[iSegment];
        }

        /// <summary>
        /// Get the list of segments of a connected component
        /// </summary>
        /// <param name="iComponent">Connected component index</param>
        /// <returns>List of segments</returns>
        public List<int> getComponentSegmentList(int iComponent)
        {
            return _componentSegments[iComponent];
        }

        /// <summary>
        /// Remove the segment list of a component
        /// </summary>
        /// <param name="iComponent">Component idx</param>
        public void removeComponentSegmentList(int iComponent)
        {
            // Only the segment list is removed; later component indices shift down and
            // _componentNodes and _segmentComponent keep the old numbering.
            _componentSegments.RemoveAt(iComponent);
        }

        /// <summary>
        /// Get the list of segments (structures) of a component 
        /// </summary>
        /// <param name="iComponent">Component index</param>
        /// <returns>List of DraftSegment</returns>
        public List<DraftSegment> getComponentSegments(int iComponent)
        {
            List<DraftSegment> retList = new List<DraftSegment>();

            for (int i = 0; i < _componentSegments[iComponent].Count; i++)
            {
                DraftSegment iSeg = getSegment(_componentSegments[iComponent][i]);
                retList.Add(iSeg);
            }

            return retList;
        }

        /// <summary>
        /// Get the structured list of components segments
        /// </summary>
        /// <returns>Segments structured by components [component][segment]</returns>
        public List<List<DraftSegment>> getComponentedSegments()
        {
            List<List<DraftSegment>> ret = new List<List<DraftSegment>>();

            for (int i = 0; i < _componentSegments.Count; i++)
            {
                ret.Add(new List<DraftSegment>());

                for (int j = 0; j < _componentSegments[i].Count; j++)
                {
                    DraftSegment iseg = getSegment(_componentSegments[i][j]);
                    ret[i].Add(iseg);
                }

            }

            return ret;
        }

    }


    /// <summary>
    /// PointItem: a segment extremity point
    /// </summary>
    public class PointItem
    {
        /// <summary>
        /// Get Point
        /// </summary>
        public Point P
        {
            get;
            protected set;
        }
        /// <summary>
        /// Get point index = 2*segment index + 0 (p0) | 1 (p1)
        /// </summary>
        public int Idx
        {
            get;
            protected set;
        }
        /// <summary>
        /// Get or set group index (from -1 = fictitious to node index)
        /// </summary>
        public int Node
        {
            get;
            set;
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="iP">Point</param>
        /// <param name="iIdx">point idx</param>
        public PointItem(Point iP, int iIdx)
        {
            P = iP;
            Idx = iIdx;
            Node = -1;
        }

        /// <summary>
        /// Search the index of the first point whose X-coord is not below iMinValue
        /// </summary>
        /// <param name="iPointItems">Sorted point list</param>
        /// <param name="iMinValue">X-coordinate</param>
        /// <param name="iMaxIdx">end idx (exclusive)</param>
        /// <returns>index</returns>
        public static int SearchIndexX(List<PointItem> iPointItems, double iMinValue, int iMaxIdx)
        {
            int idxStart = 0;
            int idxEnd = iMaxIdx;

            while (idxEnd > idxStart)
            {
                // Lower-bound binary search over [0, iMaxIdx): returns the first index whose X is
                // not below iMinValue, or iMaxIdx if none.
                int i = (idxStart + idxEnd) / 2;
                if (iPointItems[i].P.X < iMinValue)
                {
                    idxStart = i + 1;
                }
                else
                {
                    idxEnd = i;
                }
            }

            return idxStart;
        }

        /// <summary>
        /// Search the index of the first point close to the item with index iIdx (with tolerance)
        /// </summary>
        /// <param name="iPointItems">List of points</param>
        /// <param name="iIdx">item index</param>
        /// <param name="iTolerance">tolerance (0 or minus tolerance)</param>
        /// <returns>index</returns>
        public static int SearchIndexXTolerance(List<PointItem> iPointItems, int iIdx, double iTolerance)
        {
            // A negative iTolerance looks to the left: with X 10 and tolerance -1, the search
            // finds the first earlier point with X at least 9.
            double xmin = iPointItems[iIdx].P.X + iTolerance;

            return SearchIndexX(iPointItems, xmin, iIdx);
        }
    }

    /// <summary>
    /// Comparer Class for Point Items based on X-coordinate ordering.
    /// </summary>
    public class PointItemCompareX : IComparer<PointItem>
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public PointItemCompareX()
        {
        }

        /// <summary>
        /// Compare function following X-coordinate ordering criterion.
        /// </summary>
        /// <param name="p0">Input PointItem</param>
        /// <param name="p1">Input PointItem needed for comparison with P0</param>
        /// <returns>-1 if p0.P.X- p1.P.X lower than zero, 0 if equal, otherwise 1</returns>
        public int Compare(PointItem p0, PointItem p1)
        {
            double diff = p0.P.X - p1.P.X;
            // Only X is compared, so points with equal X keep no defined relative order after
            // List.Sort.
            return (diff < 0.0) ? -1 : ((diff > 0.0) ? 1 : 0);
        }
    }

    /// <summary>
    /// Build the incidence graph where nodes are either segment vertices (vertex nodes) or segment intersections (edge nodes) or a segment vertex + an intersection (mixed nodes). Computation uses the fast union-find algorythm.
    /// </summary>
    public class IncidenceGraph3 : IncidenceGraph
    {
        /// <summary>
        /// For each segment idx, edge node index
        /// </summary>
        protected int[] _segmentNodeE;

        /// <summary>
        /// First edge node
        /// </summary>
        private int _firstEdgeNode;

        public IncidenceGraph3()
        {
        }

        /// <summary>
        /// Test if the point is an edge point (middle)
        /// </summary>
        /// <param name="iPoint">Segment point</param>
        /// <returns>true if edge point</returns>
        private bool IsEdgePoint(int iPoint)
        {
            // Each segment owns three point indices: 3*i for P0, 3*i+1 for P1, 3*i+2 for its
            // midpoint.
            return ((iPoint % 3) == 2);
        }

        /// <summary>
        /// Creates Incidence graph by creating a 3-part graph, nodes are structured this way: 3 * NbVertex | 2 * NbIntersection | 1 *  Middle intersection points
        /// </summary>
        public override void createGraph()
        {
            if (_nodes.Count > 0)
            {
                return;
            }

            // The hierarchy supplies groups of touching or crossing points; these groups replace
            // the X sweep of the base class.
            BoundingBoxHierarchy bbHierarchy = new BoundingBoxHierarchy(_segments, 1.0);

            bbHierarchy.BuildHierarchy();

            int nPoints = 3 * _segments.Count;

            List<int> parents = new List<int>(nPoints);
            List<int> ranks = new List<int>(nPoints);

            for (int i = 0; i < _segments.Count; i++)
            {
                _points.Add(new PointItem(_segments[i].P0, 3 * i));
                parents.Add(3 * i);
                ranks.Add(0);

                _points.Add(new PointItem(_segments[i].P1, 3 * i + 1));
                parents.Add(3 * i + 1);
                ranks.Add(0);

                // The midpoint stands for the segment body; it joins intersections as an edge
                // point rather than merging with vertices.
                _points.Add(new PointItem(new Point((0.5 * (_segments[i].P0.X + _segments[i].P1.X)), (0.5 * (_segments[i].P0.Y + _segments[i].P1.Y))), 3 * i + 2));
                parents.Add(3 * i + 2);
                ranks.Add(0);
            }

            List<KeyValuePair<int, int>> edgeNodes = new List<KeyValuePair<int, int>>(nPoints);

            bbHierarchy.InitIterator();

            while (bbHierarchy.GetNextSegmentIntersections(out List<int> intVertex0, out List<int> intVertex1, out List<int> intMids))
            {
                // Each returned list is glued separately, so vertex P0, vertex P1 and midpoint
                // groups are never unioned with one another here.
                GlueChains(parents, intVertex0, ranks, edgeNodes);
                GlueChains(parents, intVertex1, ranks, edgeNodes);
                GlueChains(parents, intMids, ranks, edgeNodes);
            }
            bbHierarchy.Reset();

            List<int> roots = new List<int>(nPoints);

            for (int i = 0; i < nPoints; i++)
            {
                // Midpoints never become roots of vertex nodes; each segment gets its own edge
                // node below instead.
                if (IsEdgePoint(i)) continue;
                if (parents[i] == i)
                {
                    roots.Add(i);
                    _nodes.Add(new List<int>());
                }
                else
                {
                    CompressChain(parents, i, GetRoot(parents, i));
                }
            }

            // Vertex nodes occupy [0, _firstEdgeNode); edge node for segment i is _firstEdgeNode +
            // i, which IsEdgeNode relies on.
            _firstEdgeNode = _nodes.Count;
            _segmentNodeE = new int[_segments.Count];

            for (int i = 0; i < _segments.Count; i++)
            {
                _segmentNodeE[i] = _nodes.Count;
                _points[3 * i + 2].Node = _nodes.Count;
                _nodes.Add(new List<int>());
            }

            // Used to link parents[i] that represent the top of the tree
            // to their corresponding array of _nodes
            for (int i = 0; i < roots.Count; i++)
            {
                // Roots are marked with -(k+1) so a negative parent encodes node k; index 0 needs
                // the +1 to stay negative.
                parents[roots[i]] = -(i + 1);
            }

            _segmentNode0 = new int[_segments.Count];
            _segmentNode1 = new int[_segments.Count];

            for (int i = 0; i < nPoints; i++)
            {
                int pointType = i % 3;
                if (pointType == 2) continue;
                // GetMarkedRoot stops at the first negative value, and -(m+1) converts the mark
                // back to node number m.
                int j = -(GetMarkedRoot(parents, i) + 1);
                _points[i].Node = j;

                _nodes[j].Add(i);

                int segIdx = i / 3;

                if (pointType == 0)
                {
                    _segmentNode0[segIdx] = j;
                }
                else if (pointType == 1)
                {
                    _segmentNode1[segIdx] = j;
                }

            }

            // The regrouping of edgenodes operates in a distinct way from the vertexNodes
            foreach (var nodesLink in edgeNodes)
            {
                int p0 = nodesLink.Key;
                int p1 = nodesLink.Value;
                // A vertex point's node was set in the numbering pass above, for roots and the
                // rest of their groups alike.
                int node0 = IsEdgePoint(p0) ? (_firstEdgeNode + p0 / 3) : _points[p0].Node;
                int node1 = IsEdgePoint(p1) ? (_firstEdgeNode + p1 / 3) : _points[p1].Node;
                // A pair is kept only when both ends resolve to a node.
                if (node0 >= 0 && node1 >= 0)
                {
                    // Links are stored crosswise: each node gets the other side's point index, so
                    // neighbour lookups decode the partner segment.
                    _nodes[node0].Add(p1);
                    _nodes[node1].Add(p0);
                }
            }

            // Kept by point index until here; getClosestNode searches the points in X order.
            _points.Sort(new PointItemCompareX());
        }

        protected int GetMarkedRoot(List<int> iParents, int idx)
        {
            int idxu = idx;

            // Stops on a negative mark or an unmarked self-parent.
            while (idxu >= 0 && idxu != iParents[idxu])
            {
                idxu = iParents[idxu];
            }

            return idxu;
        }

        protected void GlueChains(List<int> ioParents, List<int> iPoints, List<int> iRanks, List<KeyValuePair<int, int>> oEdgeNodes)
        {
            // A group of one point has nothing to glue.
            if (iPoints.Count <= 1) return;

            int pointStart = -1;
            int parent = -1;

            foreach (var p in iPoints)
            {
                // The first point of the group is the anchor; every later point is joined to it.
                if (parent < 0)
                {
                    pointStart = p;
                    // The root is read once, so later unions in the group compare ranks against
                    // this possibly stale root.
                    parent = GetRoot(ioParents, p);
                }
                else
                {
                    // Vertex pairs are unioned; any pair involving a midpoint is recorded as an
                    // edge link and resolved after node numbering.
                    if ((!IsEdgePoint(p)) && (!IsEdgePoint(pointStart)))
                    {
                        UnionChains(ioParents, pointStart, parent, p, iRanks);
                    }
                    else
                    {
                        oEdgeNodes.Add(new KeyValuePair<int, int>(pointStart, p));
                    }

                }
            }
        }

        /// <summary>
        /// Virtual function: get the Nth segment index of the node
        /// </summary>
        /// <param name="iNode">Node index</param>
        /// <param name="iSegment">Nth adjacent segment</param>
        /// <returns>Segment index</returns>
        public override int getNodeSegmentIdx(int iNode, int iSegment)
        {
            return _nodes[iNode][iSegment] / 3;
        }

        /// <summary>
        /// Virtual function: get the point coordinates of the node: if the node is mixed then returns the vertex one. Otherwise (edge node) returns the average of all segment middle points belonging to this node.
        /// </summary>
        /// <param name="iNode">Node index</param>
        /// <returns>Node point coordinates</returns>
        public override Point getNodePoint(int iNode)
        {
            int nSeg = getNodeNbSegments(iNode);
            Point tp = new Point(0.0, 0.0);

            for (int i = 0; i < nSeg; i++)
            {
                // A node containing any vertex point reports that vertex at once; only pure edge
                // nodes average midpoints.
                int segType = _nodes[iNode][i] % 3;
                DraftSegment segType2 = _segments[getNodeSegmentIdx(iNode, i)];

                if (segType == 0)
                {
                    return segType2.P0;
                }
                else if (segType == 1)
                {
                    return segType2.P1;
                }

                tp.X += 0.5 * (segType2.P0.X + segType2.P1.X);
                tp.Y += 0.5 * (segType2.P0.Y + segType2.P1.Y);
            }

            // An empty node returns (0,0) instead of dividing by zero.
            if (nSeg > 0)
            {
                tp.X /= nSeg;
                tp.Y /= nSeg;
            }

            return tp;
        }

        /// <summary>
        /// Get the corresponding edge node of the input segment
        /// </summary>
        /// <param name="iSegment">Input segment index</param>
        /// <returns>index of the corresponding edge node</returns>
        public int getSegmentNodeE(int iSegment)
        {
            return _segmentNodeE[iSegment];
        }

        /// <summary>
        /// Get node of segment iSegment according to the node type: vertex P0/P1, or edge.
        /// </summary>
        /// <returns>Node index corresponding to the segment vertex 0 or 1, or to the edge point</returns>
        public override int getSegmentNode(int iSegment, int iNode)
        {

            if (iNode == 0)
            {
                return _segmentNode0[iSegment];
            }
            else if (iNode == 1)
            {
                return _segmentNode1[iSegment];
            }
            else if (iNode == 2)
            {
                return _segmentNodeE[iSegment];
            }

            return -1;
        }

        /// <summary>
        /// Determines if a node is a middle segment intersection node
        /// </summary>
        /// <param name="iNode">Node idx</param>
        /// <returns>True if node is an edge node</returns>
        public bool IsEdgeNode(int iNode)
        {
            return (iNode >= this._firstEdgeNode);
        }

        /// <summary>
        /// Get node type of the Segment Nth linked to the node iNode
        /// </summary>
        /// <param name="iNode">Node index</param>
        /// <param name="iSegment">Segment Nth index linked to the node</param>
        /// <returns>Node type: 0 = vertex P0, 1 = vertex P1, 2 = intersection middle</returns>
        public int GetNodeSegmentType(int iNode, int iSegment)
        {
            return _nodes[iNode][iSegment] % 3;
        }

        /// <summary>
        /// Get the other segment node of Segment iSegment according to iBaseNode node
        /// </summary>
        /// <param name="iSegment">Segment idx</param>
        /// <param name="iBaseNode">Base node</param>
        /// <returns>Node index opposite to the input node iBaseNode</returns>
        public int GetSegmentOtherNode(int iSegment, int iBaseNode)
        {
            // Looks only at vertex nodes; passing an edge node returns the P0 node.
            int otherSegIdx = getSegmentNode0(iSegment);

            if (otherSegIdx == iBaseNode)
            {
                otherSegIdx = getSegmentNode1(iSegment);
            }

            return otherSegIdx;
        }

        /// <summary>
        /// Return the number of vertex points linked to node
        /// </summary>
        /// <param name="iNode">Node idx</param>
        /// <returns>The number of vertex points of iNode</returns>
        public int GetNbVerticesInNode(int iNode)
        {
            return _nodes[iNode].Where(x => (x % 3) != 2).Count();
        }

        /// <summary>
        /// Return the number of edge points linked to node
        /// </summary>
        /// <param name="iNode">Node idx</param>
        /// <returns>The number of edge points of iNode</returns>
        public int GetNbEdgesInNode(int iNode)
        {
            return _nodes[iNode].Where(x => (x % 3) == 2).Count();
        }

        /// <summary>
        /// Get points of input node (not segments)
        /// </summary>
        /// <param name="iNode">Node index</param>
        /// <param name="isVertex">node must be a segment vertex node</param>
        /// <returns>List of points</returns>
        public List<int> GetPointsByNode(int iNode, bool isVertex)
        {
            if (!isVertex)
            {
                return _nodes[iNode].FindAll(x => IsEdgePoint(x));
            }
            return _nodes[iNode].FindAll(x => !IsEdgePoint(x));
        }

        /// <summary>
        /// Get the list of segments belonging to a vertex node.
        /// </summary>
        public List<int> GetAllSegmentsByPointNode(int iNode)
        {
            return GetPointsByNode(iNode, true).Select(x => x / 3).ToList();
        }

        /// <summary>
        /// Get the list of segments crossing the current edge node.
        /// </summary>
        public List<int> GetAllSegmentsByEdgeNode(int iNode)
        {
            return GetPointsByNode(iNode, false).Select(x => x / 3).ToList();
        }

        public List<int> GetAllSegments(int iNode)
        {
            // Mixes vertex and edge entries, so one segment may appear more than once.
            return _nodes[iNode].Select(x => x / 3).ToList();
        }

    }
}
