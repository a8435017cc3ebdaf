using System.Collections.Generic;
using System.Windows;

namespace DraftRecognizer.Utilities
{
    /// <summary>
    /// Point set
    /// </summary>
    public class PointsSet : List<Point>
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        internal PointsSet()
        {

        }

        /// <summary>
        /// Constructor with preset size
        /// </summary>
        /// <param name="iSz">Restricted point set</param>
        internal PointsSet(int iSz) : base(iSz)
        {

        }

        /// <summary>
        /// Get next index in point loop
        /// </summary>
        /// <param name="idx">Current index</param>
        /// <returns>Next index</returns>
        internal int NextIndex(int idx)
        {
            // Wraps the last index to 0 so the set is walked as a closed loop.
            return (idx == this.Count - 1) ? 0 : idx + 1;
        }

        /// <summary>
        /// Get next point in point loop
        /// </summary>
        /// <param name="idx">Current index</param>
        /// <returns>Next point</returns>
        internal Point Next(int idx)
        {
            return this[this.NextIndex(idx)];
        }

        /// <summary>
        /// Add segment to loop (add P0, then P1)
        /// </summary>
        /// <param name="iSeg">Draft segment</param>
        internal void Add(DraftSegment iSeg)
        {
            // Both ends are appended, so shared corners of consecutive segments appear twice.
            this.Add(iSeg.P0);
            this.Add(iSeg.P1);
        }

        internal bool Contains(DraftSegment iSeg)
        {
            // Closeness uses the segment's thickness squared, so a thickness of 0 needs exact
            // matches.
            double precision = iSeg.Thickness * iSeg.Thickness;
            return (this.FindIndex((Point x) => ((x - iSeg.P0).LengthSquared <= precision)) >= 0 && this.FindIndex((Point x) => ((x - iSeg.P1).LengthSquared <= precision)) >= 0);
        }

        internal bool ContainsOR(DraftSegment iSeg)
        {
            // Either end within distance 2 (squared 4.0) is enough, independent of thickness.
            return (this.FindIndex((Point x) => ((x - iSeg.P0).LengthSquared <= 4.0)) >= 0 || this.FindIndex((Point x) => ((x - iSeg.P1).LengthSquared <= 4.0)) >= 0);
        }
    }
}
