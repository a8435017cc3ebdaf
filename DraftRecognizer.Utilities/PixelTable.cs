using System.Collections.Generic;
using System.Windows;

namespace DraftRecognizer.Utilities
{
    /// <summary>
    /// Create pixel table, must re-create the pixel table after any change to the segment list.
    /// </summary>
    public class PixelTable
    {
        /// <summary>
        /// Grid is resolution by resolution cells over the bounding box of all segment points.
        /// </summary>
        private const int DEFAULT_RESOLUTION = 32;

        /// <summary>
        /// Resolution of the pixel table.
        /// </summary>
        protected int _resolution;

        /// <summary>
        /// Coordinate boundaries of the table.
        /// </summary>
        protected double[,] _bound;

        /// <summary>
        /// Resolution step.
        /// </summary>
        protected double[] _step;

        /// <summary>
        /// Segment structure table passed to the pixel table.
        /// </summary>
        protected List<DraftSegment> _segments;

        /// <summary>
        /// Pixels.
        /// </summary>
        protected List<int>[,] _pixels;

        /// <summary>
        /// Default constructor, init to DEFAULT_RESOLUTION
        /// </summary>
        public PixelTable()
        {
            _resolution = DEFAULT_RESOLUTION;
            _segments = new List<DraftSegment>();
        }

        /// <summary>
        /// Init table with a specific resolution.
        /// </summary>
        /// <param name="iResolution">Resolution integer</param>
        public PixelTable(int iResolution)
        {
            _resolution = iResolution;
            _segments = new List<DraftSegment>();
        }

        /// <summary>
        /// Get the resolution of the pixel table
        /// </summary>
        /// <returns>Resolution</returns>
        public double getResolution()
        {
            return _resolution;
        }

        /// <summary>
        /// Add segments
        /// </summary>
        /// <param name="iSeg">Input segments</param>
        public void addSegments(List<DraftSegment> iSeg)
        {
            _segments.AddRange(iSeg);
        }

        /// <summary>
        /// Allocates memory for pixels
        /// </summary>
        protected void allocatePixels()
        {
            _pixels = new List<int>[_resolution, _resolution];

            for (int i = 0; i < _resolution; i++)
            {
                for (int j = 0; j < _resolution; j++)
                {
                    _pixels[i, j] = new List<int>();
                }
            }
        }

        /// <summary>
        /// Compute table steps from resolution
        /// </summary>
        protected void computeSteps()
        {
            _bound = new double[2, 2]; // X/Y, Min/Max

            // Bounds come from the current segment list; adding segments later needs createTable
            // again or new points clamp to edge cells.
            DraftSegment.ComputeBBox(_segments, out _bound[0, 0], out _bound[0, 1], out _bound[1, 0], out _bound[1, 1]);

            _step = new double[2];

            double dX = _bound[0, 1] - _bound[0, 0];
            double dY = _bound[1, 1] - _bound[1, 0];

            // With X from 0 to 64 and resolution 32, each cell is 2 wide.
            _step[0] = dX / _resolution;
            _step[1] = dY / _resolution;

        }

        /// <summary>
        /// Create the pixel table.
        /// </summary>
        public void createTable()
        {
            // Increment I, allocate the table for all pixels
            // Increment I, Compute collection for all resolution pixels
            allocatePixels();

            // Increment I, compute bounds and table steps
            // Increment I, compute vector of resolution coordinates
            computeSteps();

            for (int i = 0; i < _segments.Count; i++)
            {
                for (int j = 0; j < 2; j++)
                {
                    Point p = (j == 0) ? _segments[i].P0 : _segments[i].P1;
                    int idxX = getBoundIndex(0, p.X);
                    int idxY = getBoundIndex(1, p.Y);
                    // Entries encode 2*segment + end, decoded by /2 and %2 in the getters.
                    _pixels[idxX, idxY].Add(2 * i + j);
                }
            }
        }

        /// <summary>
        /// Get index of segment boundary corresponding to coordinate
        /// </summary>
        /// <param name="isY">Boundary for X (0) or Y (1)</param>
        /// <param name="iCoord">Coordinate</param>
        /// <returns>Boundary index corresponding to coordinate</returns>
        public int getBoundIndex(int isY, double iCoord)
        {
            // A zero extent (all points on one vertical or horizontal line) puts everything in
            // cell 0.
            if (_step[isY] == 0.0)
            {
                return 0;
            }

            double dIdx = (iCoord - _bound[isY, 0]) / _step[isY];
            int idx = (int)dIdx;

            // Out-of-range coordinates are clamped, so queries beyond the box still read the
            // border cells; the box maximum itself lands in the last cell.
            if (dIdx < 0.0)
            {
                return 0;
            }
            else if (dIdx >= _resolution)
            {
                return _resolution - 1;
            }
            return idx;
        }

        /// <summary>
        /// Get value of bound at index
        /// </summary>
        /// <param name="isY">X (0) <-> Y (1)</param>
        /// <param name="idxBound">Bound index</param>
        /// <returns>Bound value according to X or Y</returns>
        public double getNthBound(int isY, int idxBound)
        {
            return _bound[isY, 0] + idxBound * _step[isY];
        }

        /// <summary>
        /// Get remainder of float division: (value - bound_start)/step
        /// </summary>
        /// <param name="isY">X (0) <-> Y (1)</param>
        /// <param name="iCoord">input value for the division</param>
        /// <returns>Remainder double value</returns>
        public double getRemainderX(int isY, double iCoord)
        {
            int i_coord = getBoundIndex(isY, iCoord);
            // Example: bound 0, step 2, coordinate 5 gives cell 2 and remainder 1.
            return iCoord - _bound[isY, 0] - i_coord * _step[isY];
        }

        /// <summary>
        /// Get the number of points in a pixel (index x, index y)
        /// </summary>
        /// <param name="idxBoundX">Pixel X index</param>
        /// <param name="idxBoundY">Pixel Y index</param>
        /// <returns>Number of points</returns>
        public int getNbOfPixelPoints(int idxBoundX, int idxBoundY)
        {
            return _pixels[idxBoundX, idxBoundY].Count;
        }

        /// <summary>
        /// Get the segment index from chosen pixel (index x, index y) and Nth vertex
        /// </summary>
        /// <param name="idxBoundX">Pixel X index</param>
        /// <param name="idxBoundY">Pixel Y index</param>
        /// <param name="idxN">Nth vertex of array</param>
        /// <returns>Segment index from global array</returns>
        public int getNthPixelPointSegment(int idxBoundX, int idxBoundY, int idxN)
        {
            return _pixels[idxBoundX, idxBoundY][idxN] / 2;
        }

        /// <summary>
        /// Get edge (0 or 1) index from chosen pixel (index x, index y) and Nth vertex
        /// </summary>
        /// <param name="idxBoundX">Pixel X index</param>
        /// <param name="idxBoundY">Pixel Y index</param>
        /// <param name="idxN">Nth vertex of the array</param>
        /// <returns>Segment edge index (0 = P0, 1 = P1)</returns>
        public int getNthPixelPointEdge(int idxBoundX, int idxBoundY, int idxN)
        {
            return _pixels[idxBoundX, idxBoundY][idxN] % 2;
        }

        /// <summary>
        /// Get the number of segments in the pixel table.
        /// </summary>
        /// <returns>Number of segments</returns>
        public int getNbSegments()
        {
            return _segments.Count;
        }

        /// <summary>
        /// Get segment by index from table
        /// </summary>
        /// <param name="iSegmentIdx">segment index</param>
        /// <returns>DraftSegment structure</returns>
        public DraftSegment getSegment(int iSegmentIdx)
        {
            return _segments[iSegmentIdx];
        }

        /// <summary>
        /// Get coordinates of a given pixel point (point index + edge (0 or 1), get pixel X and Y index and array index)
        /// </summary>
        /// <param name="idxBoundX">Pixel X index</param>
        /// <param name="idxBoundY">Pixel Y index</param>
        /// <param name="idxN">Nth array index</param>
        /// <returns>Point coordinates</returns>
        public Point getNthPixelPoint(int idxBoundX, int idxBoundY, int idxN)
        {
            int idxSeg = getNthPixelPointSegment(idxBoundX, idxBoundY, idxN);
            if (getNthPixelPointEdge(idxBoundX, idxBoundY, idxN) == 1)
            {
                return _segments[idxSeg].P1;
            }
            return _segments[idxSeg].P0;
        }

        /// <summary>
        /// Get list of segment edges close to pixel point (within a tolerance distance)
        /// </summary>
        /// <param name="iX">Pixel X coordinate</param>
        /// <param name="iY">Pixel Y coordinate</param>
        /// <param name="iTolerance">Distance tolerance</param>
        /// <returns>List: segment Idx 0 Edge [1] ... Segment Idx N Edge [N+1]</returns>
        public List<int> getClosePoints(double iX, double iY, double iTolerance)
        {
            Point p0 = new Point(iX, iY);

            double[,] bounds = new double[,]
            {
                {iX - iTolerance, iX + iTolerance },
                {iY - iTolerance, iY + iTolerance }
            };

            int[,] indexes = new int[,]
            {
                { getBoundIndex(0, bounds[0, 0]), getBoundIndex(0, bounds[0, 1])},
                { getBoundIndex(1, bounds[1, 0]), getBoundIndex(1, bounds[1, 1])}
            };

            List<int> retList = new List<int>();

            // The cell range covers the square around the point; the exact distance test below
            // trims it to a circle.
            for (int i = indexes[0, 0]; i <= indexes[0, 1]; i++)
            {
                for (int j = indexes[1, 0]; j <= indexes[1, 1]; j++)
                {
                    for (int k = 0; k < _pixels[i, j].Count; k++)
                    {
                        Point p1 = getNthPixelPoint(i, j, k);
                        double pd = (p0 - p1).Length;

                        // Strict: points exactly at the tolerance are excluded.
                        if (pd < iTolerance)
                        {
                            retList.Add(_pixels[i, j][k]);
                        }
                    }
                }
            }

            return retList;
        }

        /// <summary>
        /// Get list of segment edges close to pixel point (within a tolerance distance)
        /// </summary>
        /// <param name="iP">Pixel</param>
        /// <param name="iTolerance">Distance tolerance</param>
        /// <returns>List: segment Idx 0 Edge [1] ... Segment Idx N Edge [N+1]</returns>
        public List<int> getClosePoints(Point iP, double iTolerance)
        {
            return getClosePoints(iP.X, iP.Y, iTolerance);
        }

        /// <summary>
        /// Get the number of edges in the table pixel
        /// </summary>
        /// <param name="idxBoundX">Pixel index X</param>
        /// <param name="idxBoundY">Pixel index Y</param>
        /// <returns>List of points (edges): segment Idx 0 Edge [1] ... Segment Idx N Edge [N+1]</returns>
        public List<int> getSegmentEdges(int idxBoundX, int idxBoundY)
        {
            // Returns the live cell list; changes by the caller alter the table.
            return _pixels[idxBoundX, idxBoundY];
        }

        /// <summary>
        /// Get all segment edges located in the pixel at coordinates (iX, iY)
        /// </summary>
        /// <param name="iX">Pixel coordinates</param>
        /// <param name="iY">Pixel coordinates</param>
        /// <returns>List of points (edges): segment Idx 0 Edge [1] ... Segment Idx N Edge [N+1]</returns>
        public List<int> getSegmentEdges(double iX, double iY)
        {
            int idxBoundX = getBoundIndex(0, iX);
            int idxBoundY = getBoundIndex(1, iY);
            return getSegmentEdges(idxBoundX, idxBoundY);
        }

        /// <summary>
        /// Get all segment edges located in the pixel at coordinates (P.X, P.Y)
        /// </summary>
        /// <param name="iP">Input point</param>
        /// <returns>List: segment Idx 0 Edge [1] ... Segment Idx N Edge [N+1]</returns>
        public List<int> getSegmentEdges(Point iP)
        {
            return getSegmentEdges(iP.X, iP.Y);
        }

    }

}
