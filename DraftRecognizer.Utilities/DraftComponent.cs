/*
 * Groups drawing segments into connected components, removes components that are implausible by
 * size or by circle-point hits, and turns a component's segments into graph nodes. FindComponents
 * sorts the input, links segments whose bounding boxes touch within a tolerance, and assigns every
 * segment to a component through its oPreds entry. FilterComponents drops components by area, then
 * uses DraftCircle and FindComponentOnRay to count how many circle points of one type point into
 * each component. Each component caches its bounding box, centre and size in private fields on
 * first use. The ray search reads those fields directly, so they must be filled first, for example
 * by reading Size.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;

namespace DraftRecognizer.Utilities
{
    public class DraftComponent
    {
        // Part of the drawing area that must occupy a top-level component
        private const double _maxComponentRelativeArea = 0.9;
        // Part of the drawing area that must occupied by a low-level component
        private const double _minComponentRelativeArea = 0.0025;
        // Minimal number of segments forming a closed top-level component
        private const int _minEdgePerBigComponent = 10;
        // Minimal relative area of a node fitted by a circle
        private const double _minCircleRelativeArea = 0.1;

        // Component is a set of segments with the explicit coordinates X,
        // which equal all intersecting of Y-intervals
        protected List<DraftSegment> _segments;
        /// <summary>
        /// Holds the segments chosen by one of the SetOutput methods; each of them clears it first,
        /// so only the last call's segments remain.
        /// </summary>
        protected List<DraftSegment> _results;
        /// <summary>
        /// Zero in both width and height means not yet computed, so Size tries again on every read
        /// while no box is available.
        /// </summary>
        protected Size _size;

        /// <summary>
        /// These fields start at zero, and GetBoundingBox treats equal min and max on both axes as
        /// not computed. A box that collapses to a single point is therefore recomputed on each
        /// request. Once filled, the fields are not updated by later AddSegment calls, so query the
        /// box only after all segments are added.
        /// </summary>
        private double _minX;
        private double _minY;
        private double _maxX;
        private double _maxY;
        private Point _centre;

        public int Count { get { return _segments.Count; } }
        public List<DraftSegment> Segments { get { return _segments; } }
        public List<DraftSegment> OutputSegments { get { return _results; } }

        public Size Size
        {
            get
            {
                if (_size.Width == 0 && _size.Height == 0)
                {
                    CalcSize();
                }
                return _size;
            }
        }

        public Point Centre
        {
            get
            {
                // If no box can be computed, _centre is never assigned and stays at the origin.
                GetBoundingBox();
                return _centre;
            }
        }

        // Constructor
        public DraftComponent() 
        {
            _segments = new List<DraftSegment>();
            _results = new List<DraftSegment>();
        }

        // Add new segment to component list
        public void AddSegment(DraftSegment iSeg)
        {
            _segments.Add(iSeg);
        }

        /// <summary>
        /// Each group is stored as it is, relying on DraftSegmentGroup being a DraftSegment.
        /// </summary>
        public void SetOutputSegments(List<DraftSegmentGroup> iSegments)
        {
            _results.Clear();
            foreach (DraftSegmentGroup grp in iSegments)
                _results.Add(grp);
        }

        /// <summary>
        /// Flattens the groups, so the output holds their sub-segments rather than the groups.
        /// </summary>
        public void SetOutputSubSegments(List<DraftSegmentGroup> iSegments)
        {
            _results.Clear();
            foreach (DraftSegmentGroup grp in iSegments)
                _results.AddRange(grp.SubSegments);
        }

        /// <summary>
        /// Wraps every plain segment in a new DraftSegmentGroup, so the output holds groups as in
        /// the first overload.
        /// </summary>
        public void SetOutputSegments(List<DraftSegment> iSegments)
        {
            _results.Clear();
            foreach (DraftSegment seg in iSegments)
                _results.Add(new DraftSegmentGroup(seg));
        }

        // Find components in a list of segments.
        public static void FindComponents(
            List<DraftSegment> inputSegments, 
            double tolerance,
            List<DraftComponent> oComponents)
        {
            // Sorts the caller's own list in place with the YMax comparer before the tree is built
            // over it; oPreds is indexed in this sorted order.
            inputSegments.Sort(new DraftSegmentCompareYMax());

            List<int> oPreds;
            // Build the tree based on intersected intevals
            DraftSegment.BuildTree(
                inputSegments,
                DraftSegment.TouchSegmentBBoxes,
                DraftSegment.FirstSearchIndexP1Y,
                0, tolerance, out oPreds);

            // Find roots
            List<int> componentList;
            // The count of componentList sets how many components are created, and an entry's
            // position becomes the index of its component.
            DraftSegment.GetRoots(inputSegments, oPreds, out componentList);

            // Collect the components
            oComponents.Clear();
            for (int j = 0; j < componentList.Count; j++)
                oComponents.Add(new DraftComponent());

            // Each segment goes to the component whose componentList entry equals its oPreds
            // value. IndexOf is a linear scan, so this step costs segments times components.
            for (int i = 0; i < inputSegments.Count; i++)
            {
                int index = componentList.IndexOf(oPreds[i]);
                oComponents[index].AddSegment(inputSegments[i]);
            }
        }

        /// <summary>
        /// For a point moving from iStart at iSpeed along one axis, finds the time interval t ≥ 0
        /// during which it lies in [iLowerBound, iUpperBound]. Returns false with both times -1
        /// when the bounds are inverted or the point never reaches the interval. Examples: start 0,
        /// speed 2, bounds [4,10] gives 2 to 5; start 12, speed -2 gives 1 to 4; a start inside
        /// with speed 0 gives 0 to double.MaxValue.
        /// </summary>
        static public bool calcTimePoints(
            double iStart,
            double iSpeed,
            double iLowerBound,
            double iUpperBound,
            out double iLowerTime,
            out double iUpperTime)
        {
            iLowerTime = -1;
            iUpperTime = -1;
            if (iLowerBound > iUpperBound)
                return false;
            if (iStart >= iLowerBound)
            {
                if (iStart <= iUpperBound)
                {
                    iLowerTime = 0;
                    iUpperTime = double.MaxValue;
                    if (iSpeed > 0)
                        iUpperTime = (iUpperBound - iStart) / iSpeed;
                    else if (iSpeed < 0)
                        iUpperTime = (iStart - iLowerBound) / (-iSpeed);

                    return true;
                }
                else
                {
                    if (iSpeed >= 0) return false;
                    iLowerTime = (iStart - iUpperBound) / (-iSpeed);
                    iUpperTime = (iStart - iLowerBound) / (-iSpeed);
                    return true;
                }
            }
            else
            {
                if (iSpeed <= 0)
                    return false;
                iLowerTime = (iLowerBound - iStart) / iSpeed;
                iUpperTime = (iUpperBound - iStart) / iSpeed;
                return true;
            }
        }

        /// <summary>
        /// Casts a ray from iPoint along iVector and returns the index of the component whose
        /// bounding box it enters first, or -1. Because the vector is normalized, oTime is the
        /// distance to the entry point, and it is 0 when iPoint already lies in a box. The box
        /// fields are read without computing them, so each box must already be filled.
        /// </summary>
        static public int FindComponentOnRay(
            List<DraftComponent> ioComponents,
            int iIgnoreIndex,
            Point iPoint,
            Vector iVector,
            out double oTime)
        {
            oTime = -1;
            Vector vector = iVector;
            vector.Normalize();
            double minTime = double.MaxValue;
            int oComponentIndex = -1;
            for (int nComp = 0; nComp < ioComponents.Count; nComp++)
            {
                if (nComp == iIgnoreIndex)continue;
                double lowerTimeX, upperTimeX, lowerTimeY, upperTimeY;
                if (calcTimePoints(iPoint.X, vector.X,
                    ioComponents[nComp]._minX, ioComponents[nComp]._maxX,
                    out lowerTimeX, out upperTimeX) &&
                    calcTimePoints(iPoint.Y, vector.Y,
                    ioComponents[nComp]._minY, ioComponents[nComp]._maxY,
                    out lowerTimeY, out upperTimeY))
                {
                    // Slab test: the X and Y time intervals must overlap for the ray to be inside
                    // the box on both axes at once. The entry time is the later of the two lower
                    // times.
                    if (upperTimeX<lowerTimeY) continue;
                    if (upperTimeY < lowerTimeX) continue;
                    double lowerTime = lowerTimeX < lowerTimeY ? lowerTimeY : lowerTimeX;
                    // An equal entry time is skipped, so on ties the lower component index wins.
                    if (lowerTime >= minTime)
                        continue;
                    minTime = lowerTime;
                    oTime = minTime;
                    oComponentIndex = nComp;
                }
            }
            return oComponentIndex;
        }

        // If the input point is situated on the left bottom of the
        // component's bounding box
        public bool CheckCirclePointLeftBottom(Point iPoint)
        {
            // Example: a box of 0..8 by 0..4 has centre (4,2) and quarter sizes 2 and 1. Point
            // (1,2) lies 3 left of the centre, more than 2, so the method returns true. Point
            // (5,2.5) fails both tests and returns false.
            GetBoundingBox();
            Vector vec = iPoint - _centre;

            Vector dir = new Vector(-1, 0);
            // The dot product with (-1,0) is how far the point lies to the left of the centre,
            // that is, minus its X offset.
            double dotprod1 = vec * dir;
            if (dotprod1 > (_maxX - _minX) / 4)
                return true;

            dir = new Vector(0, 1);
            // The dot product with (0,1) is the point's offset along +Y.
            double dotprod2 = vec * dir;

            if (dotprod2 > (_maxY - _minY) / 4)
                return true;

            return false;
        }

        // Throw back too small components and those of outstanding size, except those
        // that contain more then _minEdgePerBigComponent segments
        public static void FilterComponents(
            List<DraftComponent> ioComponents,
            Size iDocSize)
        {
            // The component area is absolute and is compared against fractions of this document
            // area. Example: a 1000 by 800 document gives 800000. Components under 2000 are
            // dropped, and so are those over 720000 that have fewer than 10 segments.
            double docArea = iDocSize.Width * iDocSize.Height;
            int i = ioComponents.Count;
            // Remove too small or too big components
            while (i-- > 0)
            {
                double rel_area =
                    ioComponents[i].Size.Width *
                    ioComponents[i].Size.Height;
                if (rel_area < _minComponentRelativeArea * docArea ||
                    (rel_area > _maxComponentRelativeArea * docArea &&
                     ioComponents[i].Count < _minEdgePerBigComponent))
                    ioComponents.RemoveAt(i);
            }

            // Throw out components hit by more than one circle point of the same type.
            // Such components hardly can be closed, we regard them as a garbage
            int[,] circle_points_arr = new int[3, ioComponents.Count];
            // Columns follow the list as it stands after the area filter. Rows are indexed by
            // point type, so FindCircles types are used as indexes 0 to 2.
            i = ioComponents.Count;
            while (i-- > 0)
            {
                IncidenceGraph graph = new IncidenceGraph();

                graph.AddSegments(ioComponents[i].Segments);
                graph.calcComponents();
                DraftCircle verifier = new DraftCircle(graph);
                List<Point> oCirclePoints;
                List<double> oCircleRadii;
                List<Vector> oCircleNormals;
                List<int> oPointTypes;

                // Components with no circles found contribute no hits.
                if (!verifier.FindCircles(out oCirclePoints, out oCircleRadii, out oCircleNormals, out oPointTypes))
                    continue;
                for (int j = 0; j < oCirclePoints.Count; j++)
                {
                    // The component's own index is ignored: its circle points lie inside its own box,
                    // so the ray would always hit it first.
                    int nComp = FindComponentOnRay(
                        ioComponents, i, oCirclePoints[j],
                        oCircleNormals[j],
                        out double time);

                    // Counts, per point type, how many circle points from other components are
                    // aimed at the hit component.
                    if(nComp>=0)
                        circle_points_arr[oPointTypes[j], nComp]++;
                }
            }
            // Removes backward again so that column i still matches component i, because removing
            // a later entry never moves an earlier one.
            i = ioComponents.Count;
            while (i-- > 0)
            {
                // A count above one for any single type removes the component; the break stops
                // further checks on an index that is now gone.
                for (int j = 0; j < 3; j++)
                      if(circle_points_arr[j,i]>1)
                      {
                         ioComponents.RemoveAt(i);
                         break;    
                      }
            }
        }

        // Create the graph from the line sets
        public void CreateNodes(
            List<DraftSegment> iSegments,
            double iIntervalExt,
            double iIntervalInt,
            out List<GraphNode> oResultedNodes)
        {
            // The foreach casts each element of iSegments to DraftSegmentGroup, so every input
            // must be a group.
            List<DraftSegmentGroup> segments =
                new List<DraftSegmentGroup>(iSegments.Count);
            foreach (DraftSegmentGroup seg in iSegments)
                segments.Add(seg);

            // Swapping the arguments sorts in descending CompareForSort order.
            segments.Sort(
                delegate(DraftSegmentGroup x, DraftSegmentGroup y)
                {
                    return y.CompareForSort(x);
                });

            // Glue collinear  segments
            segments = DraftSegmentGroup.GlueGroups(segments, 3);

            // Resort the set of joined lines
            segments.Sort(
                delegate(DraftSegmentGroup x, DraftSegmentGroup y)
                {
                    return y.CompareForSort(x);
                });
            // Collect line groups into polygons
            List<DraftPolygon> result = DraftPolygon.FindAllIntersections(segments);

            // Resort the polygon set
            result.Sort(
                delegate(DraftPolygon x, DraftPolygon y)
                {
                    // Highest Probability first, so nodes are built and listed in that order.
                    return y.Probability.CompareTo(x.Probability);
                });
            oResultedNodes = new List<GraphNode>();
            // Build nodes from the polygons
            foreach (DraftPolygon group in result)
            {
                GraphNode pN = group.BuildNode(
                    0,
                    0,
                    iIntervalExt,
                    iIntervalInt);

                // Polygons that yield no node, or a node without rays, are skipped. Kept nodes are
                // linked back to this component.
                if (pN == null)
                    continue;
                if (pN.Rays.Count == 0)
                    continue;
                pN.AddComponent(this);
                oResultedNodes.Add(pN);

            }
        }

        /// <summary>
        /// Leaves _size at zero when no box can be computed, so Size retries on its next read.
        /// </summary>
        private void CalcSize()
        {
            if (GetBoundingBox())
            {
                _size.Height = _maxY - _minY;
                _size.Width = _maxX - _minX;
            }
        }

        // Get the bounding box
        private bool GetBoundingBox()
        {
            // Only an all-equal box, such as the initial zeros, triggers a computation.
            // ComputeBBox writes straight into the fields, which caches the result.
            if (_minX == _maxX && _minY == _maxY)
            {
                bool flag = DraftSegment.ComputeBBox(
                    _segments, out _minX, out _maxX, out _minY, out _maxY);
                if (flag)
                    _centre = new Point((_minX + _maxX) / 2, (_minY + _maxY) / 2);
                return flag;
            }
            else
            {
                return true;
            }
        }

        // Compute bounding box
        public bool GetBoundingBox(out double oMinX, out double oMaxX, out double oMinY, out double oMaxY)
        {
            if (_minX == _maxX && _minY == _maxY)
                GetBoundingBox();
            oMinX = _minX; oMaxX = _maxX; oMinY = _minY; oMaxY = _maxY;
            // Unlike the private overload, this reports false for a box that is a single point,
            // even after it has been computed.
            return _minX != _maxX || _minY != _maxY;
        }

        public double GetLeft()
        {
            GetBoundingBox();
            return _minX;
        }

        /// <summary>
        /// Bottom is the minimum Y and top is the maximum Y.
        /// </summary>
        public double GetBottom()
        {
            GetBoundingBox();
            return _minY;
        }

        public double GetRight()
        {
            GetBoundingBox();
            return _maxX;
        }

        public double GetTop()
        {
            GetBoundingBox();
            return _maxY;
        }

        // Check if point is intersected with the component bounding box
        public bool IsIntersected(Point iPnt)
        {
            // Points on the box edges count as inside.
            GetBoundingBox();
            return _minX <= iPnt.X && iPnt.X <= _maxX &&
                _minY <= iPnt.Y && iPnt.Y <= _maxY;
        }

    }
}
