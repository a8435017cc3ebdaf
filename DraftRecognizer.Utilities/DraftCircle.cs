/*
 * Finds circle-like closed loops in the connected components of an IncidenceGraph and reports each
 * loop's center, radius and the direction it was searched from. FindCircles has the graph compute
 * its components, then runs checkComponent on each one. For each of three directions,
 * checkComponent starts from the component's most extreme nodes, walks a loop by always taking the
 * neighbour with the smallest turn, and tests the loop for roundness. Each accepted circle also
 * needs a second walk, started from its far side, that checkLine keeps close to straight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;

namespace DraftRecognizer.Utilities
{
    /// <summary>
    /// Every method reads node positions and adjacency through _graph, so the graph passed in must
    /// already hold the nodes and segments to search.
    /// </summary>
    public class DraftCircle
    {

        public DraftCircle(IncidenceGraph iGraph)
        {
            _graph = iGraph;
        }
        protected IncidenceGraph _graph;
        /// <summary>
        /// Components with fewer nodes than this are rejected before any walk starts.
        /// </summary>
        private const int minPointCount = 8;
        protected delegate bool checkFunction(List<int> iNodes, double iTolerance);
        /// <summary>
        /// Largest turn, in degrees, allowed at each step of getCycle.
        /// </summary>
        private const double limitAngle = 45;

        /// <summary>
        /// Must equal the length of _vectors, because checkComponent indexes _vectors up to this
        /// count.
        /// </summary>
        public const int _nbDir = 3;
        private Vector[] _vectors = { new Vector(1, 0), new Vector(0, -1), new Vector(-1, 0) };

        /// <summary>
        /// Takes the midpoint of each chord and rotates each chord direction by 90 degrees, so
        /// DraftSegment.IntersectSegments receives the two perpendicular bisectors. When the chords
        /// share an end point, as in checkCircle, their crossing is the center of the circle
        /// through the three points.
        /// </summary>
        protected Point getIntersectionCenter(Point iP00, Point iP01, Point iP10, Point iP11)
        {
            Vector v0 = iP01 - iP00;
            Point m0 = iP00 + 0.5 * v0;
            Vector v1 = iP11 - iP10;
            Point m1 = iP10 + 0.5 * v1;

            v0 = new Vector(-v0.Y, v0.X);
            v1 = new Vector(-v1.Y, v1.X);

            return DraftSegment.IntersectSegments(m0, v0, m1, v1);
        }
        private Point getCenter(List<int> iNodes)
        {
            Point center = new Point(0,0); ;
            foreach (int node in iNodes)
            {
                center.X = center.X + _graph.getNodePoint(node).X;
                center.Y = center.Y + _graph.getNodePoint(node).Y;
            }
            center.X /= iNodes.Count;
            center.Y /= iNodes.Count;
            return center;
        }
        /// <summary>
        /// Uses the mean distance to iCenter as the radius and accepts only if each distance stays
        /// within 20% of it. Example: mean 10 with distances from 8 to 12 passes, but a distance of
        /// 12.5 fails.
        /// </summary>
        protected bool checkCenter(List<int> iNodes, Point iCenter, double iTolerance, out double oRadius)
        {
            oRadius = 0;
            double maxRadius = 0;
            double minRadius = -1;

            for (int i = iNodes.Count; (i--)>0;)
            {
                double iRadius = (_graph.getNodePoint(iNodes[i]) - iCenter).Length;
                oRadius += iRadius;
                if (iRadius > maxRadius) maxRadius = iRadius;
                if ((minRadius < 0) || (iRadius < minRadius)) minRadius = iRadius;
            }
            oRadius /= iNodes.Count;

            // Loops with a mean radius below the stroke tolerance are rejected as too small.
            if (oRadius < iTolerance) return false;
            if (Math.Max(maxRadius-oRadius, oRadius-minRadius) > 0.2*oRadius) return false;

            return true;
        }

        protected bool checkCircle(List<int> iNodes, double iTolerance)
        {
            // Uses the first, middle and last nodes; with 17 nodes these are indices 0, 8 and 16.
            Point centerDirect = getIntersectionCenter(_graph.getNodePoint(iNodes[0]), _graph.getNodePoint(iNodes[(iNodes.Count-1)/2]), _graph.getNodePoint(iNodes[(iNodes.Count-1) / 2]), _graph.getNodePoint(iNodes[iNodes.Count-1]));
            double iRadius;
            return checkCenter(iNodes, centerDirect, iTolerance, out iRadius);
        }

        /// <summary>
        /// Lists of two nodes pass at once. Longer lists pass only when CalcDistanceOY keeps every
        /// node within iTolerance of the segment from the first node to the last.
        /// </summary>
        protected bool checkLine(List<int> iNodes, double iTolerance)
        {
            if (iNodes.Count < 2) return false;
            if (iNodes.Count == 2) return true;

            DraftSegment check = new DraftSegment(_graph.getNodePoint(iNodes[0]), _graph.getNodePoint(iNodes[iNodes.Count - 1]));
            for (int i = iNodes.Count; (i--) > 0;)
            {
                if (check.CalcDistanceOY(_graph.getNodePoint(iNodes[i])) > iTolerance ) return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the turn, in degrees from 0 to 180, between arriving at iNode1 from iPoint and
        /// going on to iNode2.
        /// </summary>
        protected double getAngle(Point iPoint, int iNode1, int iNode2)
        {
            Point Node1 = _graph.getNodePoint(iNode1);
            Point Node2 = _graph.getNodePoint(iNode2);

            Vector v1 = Node1 - iPoint;
            Vector v2 = Node2 - Node1;

            return Math.Abs(Vector.AngleBetween(v1, v2));


        }
        /// <summary>
        /// Scans the nodes returned by getNodeList and picks the one with the smallest turn. It
        /// returns -1 if none turns by less than 180 degrees.
        /// </summary>
        protected int getMinAngleNode(Point iPreviousPoint, int iNode, double iTolerance, out double oAngle)
        {
            List<int> nodes = _graph.getNodeList(iNode);
            oAngle = 180;
            int MinAngleNode = -1;
            for (int i = nodes.Count; (i--)>0;)
            {
                if (nodes[i] == iNode) continue;
                double angle = getAngle(iPreviousPoint, iNode, nodes[i]);
                if (angle < oAngle)
                {
                    oAngle = angle;
                    MinAngleNode = nodes[i];
                }
            }

            return MinAngleNode;
        }

        /// <summary>
        /// Walks from iFirstNode, taking the smallest-turn neighbour at each step. It stops with
        /// success when the next node would be iFirstNode, and fails on a dead end or on any turn
        /// above limitAngle. oCycleNodes keeps the nodes visited even when the walk fails.
        /// </summary>
        protected bool getCycle(int iFirstNode, Point iPreviousPoint, double iTolerance, checkFunction iCheckFunction, out List<int> oCycleNodes)
        {
            oCycleNodes = new List<int>();

            int currentNode = iFirstNode;
            double angle = 0;
            int minAngleNode = getMinAngleNode(iPreviousPoint, currentNode, iTolerance, out angle);

            if ((minAngleNode == -1) || (angle > limitAngle)) return false;
            while (minAngleNode != iFirstNode)
            {
                    oCycleNodes.Add(currentNode);
                    Point currentPoint = _graph.getNodePoint(currentNode);
                    
                    currentNode = minAngleNode;
                    minAngleNode = getMinAngleNode(currentPoint, currentNode, iTolerance, out angle);

                    if ((minAngleNode == -1) || (angle > limitAngle)) return false;

                    // When the list holds 17, 33, 49 and so on nodes, the partial loop is checked
                    // by iCheckFunction. A walk that has come back to an earlier node, not the
                    // start, ends there as a success.
                    if (oCycleNodes.Count > 16 && (oCycleNodes.Count%16)==1)
                    {
                        if (!iCheckFunction(oCycleNodes, iTolerance)) return false;
                        if (oCycleNodes.Contains(currentNode)) return true;
                    }
            }

            // The loop stops before adding its last node, so that node is added here.
            oCycleNodes.Add(currentNode);

            return true;
        }

        /// <summary>
        /// Returns every node whose projection on iVector lies within iTolerance of the largest
        /// one, so all nodes near the extreme edge of a thick stroke become candidates.
        /// </summary>
        private List<int> getMaxPointOnVector(List<int> iNodes, Vector iVector, double iTolerance)
        {
            double MaxVectorValue = iNodes.Max(x => iVector * (Vector)_graph.getNodePoint(x));
            return iNodes.FindAll(x=>MaxVectorValue - iVector*(Vector)_graph.getNodePoint(x) <= iTolerance);
        }

        /// <summary>
        /// Returns the node with the largest projection on iVector; on ties the first one in the
        /// list wins.
        /// </summary>
        private int getMaxPointOnVector(List<int> iNodes, Vector iVector)
        {
            int MaxNode = iNodes[0];
            double MaxValue = double.MinValue;
            foreach (int pointIndex in iNodes)
            {
                if (iVector*(Vector)_graph.getNodePoint(pointIndex) > MaxValue)
                {
                    MaxValue = iVector * (Vector)_graph.getNodePoint(pointIndex);
                    MaxNode = pointIndex;
                }
            }

            return MaxNode;
        }
        /// <summary>
        /// The previous point is set one unit along the normal of iVector. For iVector (-1,0) the
        /// normal is (0,-1), so the first step is taken as if heading toward positive Y. The center
        /// is the mean of the loop's nodes, not the chord-based center from checkCircle.
        /// </summary>
        protected bool checkCycleFromVector(List<int> iNodes, int iStartNode, Vector iVector, double iTolerance, out List<int> oCycleNodes, out Point oCenter, out double oRadius)
        {
            oCenter = new Point(0,0);
            oRadius = 0;

            Vector unitNormalVector = new Vector(-iVector.Y, iVector.X);
            Point startStep = _graph.getNodePoint(iStartNode) + unitNormalVector;

            if (!getCycle(iStartNode, startStep, iTolerance, checkCircle, out oCycleNodes)) return false;

            oCenter = getCenter(oCycleNodes);

            if (!checkCenter(oCycleNodes, oCenter, iTolerance, out oRadius)) return false;

            return true;
        }

        /// <summary>
        /// Fills the four lists in step, one entry per accepted circle, after clearing whatever
        /// they held. The thickest segment of the component is used as the tolerance for every
        /// distance test.
        /// </summary>
        public bool checkComponent(int iComponent, List<Point> oCenter, List<double> oRadius, List<Vector> oVector, List<int> oDirs)
        {
            oCenter.Clear();
            oRadius.Clear();
            oVector.Clear();
            oDirs.Clear();

            List<int> NodeList = _graph.getComponentNodeList(iComponent);
            if (NodeList.Count < minPointCount) return false;

            double MaxThickness = _graph.getComponentSegments(iComponent).Max(x => x.Thickness);

            for (int vectorIndex = 0; vectorIndex < _nbDir; ++vectorIndex)
            {
                Vector currentVector = _vectors[vectorIndex];
                // For vectorIndex 0 the vector is (1,0), so the candidates are the leftmost nodes
                // of the component.
                List<int> candidatesStartNode = getMaxPointOnVector(NodeList, -1 * currentVector, MaxThickness);
                while (candidatesStartNode.Count > 0)
                {
                    List<int> CycleNodes;
                    Point center;
                    double radius;
                    if (checkCycleFromVector(NodeList, candidatesStartNode[0], -1 * currentVector, MaxThickness, out CycleNodes, out center, out radius))
                    {
                        // The second walk starts at the loop's extreme node along the current
                        // vector, heading along that vector. The circle is kept when this walk
                        // adds at least one node, whatever getCycle returns.
                        int RightMaxNode = getMaxPointOnVector(CycleNodes, currentVector);
                        Point startForLine = _graph.getNodePoint(RightMaxNode) - currentVector;
                        List<int> CycleOnLine;
                        getCycle(RightMaxNode, startForLine, MaxThickness, checkLine, out CycleOnLine);
                        if (CycleOnLine.Count > 0)
                        {
                            oCenter.Add(center);
                            oRadius.Add(radius);
                            oVector.Add(currentVector);
                            oDirs.Add(vectorIndex);
                        }
                    }
                    // Candidates lying on the loop just walked are removed, whether or not it
                    // passed, so the same loop is not walked again.
                    candidatesStartNode.RemoveAt(0);
                    candidatesStartNode.RemoveAll(x => CycleNodes.Contains(x));
                }
            }

            return oCenter.Count > 0;
        }

        public bool FindCircles(out List<Point> oCenters, out List<double> oRadii, out List<Vector> oVectors, out List<int> oDirs)
        {
            oCenters = new List<Point>();
            oRadii = new List<double>();
            oVectors = new List<Vector>();
            oDirs = new List<int>();

            _graph.calcComponents();
            List<Point> tCenters = new List<Point>();
            List<double> tRadii = new List<double>();
            List<Vector> tVectors = new List<Vector>();
            List<int> tDirs = new List<int>();
            // checkComponent clears the temporary lists on each call, so only the circles of the
            // current component are appended.
            for (int componentIndex = 0; componentIndex < _graph.getNbComponents(); ++componentIndex)
            {
                if (checkComponent(componentIndex, tCenters, tRadii, tVectors, tDirs))
                {
                    oCenters.AddRange(tCenters);
                    oRadii.AddRange(tRadii);
                    oVectors.AddRange(tVectors);
                    oDirs.AddRange(tDirs);
                }
            }
            return oCenters.Count > 0;
        }
    }
}
