/*
 * Describes a junction by its centre and the sorted directions of the rays leaving it, with one
 * Segments and IntersectMode entry per ray accepted through AddRay. AddRay turns a segment into
 * one or two outward angles in [0, 360), and AddAngle inserts each one, dropping any within one
 * degree of an existing ray. IsEqual and Normalize compare and rebase such ray lists, while Box,
 * set by AddComponent, backs IsIntersect.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace DraftRecognizer.Utilities
{
	public class GraphNode
	{
        /// <summary>
        /// Shared by every thread; it holds no state of its own.
        /// </summary>
        static GraphNode.AngleComparer _comparer = new AngleComparer();

        class AngleComparer : IComparer<double>
        {
            /// <summary>
            /// Angles less than _angularTolerance (1 degree) apart compare equal, which lets
            /// BinarySearch in AddAngle find near duplicates. The difference is a plain
            /// subtraction, so 359.5 and 0.2 are not treated as close.
            /// </summary>
            public int Compare(double x, double y)
            {
                double comp = x - y;

                if (comp < -_angularTolerance)
                    return -1;
                else if (comp > _angularTolerance)
                    return 1;

                return 0;
            }
        }

        public System.Windows.Point Center;
        public List<double> Rays;
        public List<DraftSegmentGroup> Segments;
        public List<eIntersectPoints> IntersectMode;
        public Point[] Box = new Point[2];
        public string Tag;
        public double Weight;
        public double Probability;

        const double _angularTolerance = 1;

		public GraphNode()
		{
			Rays = new List<double>();
			Segments = new List<DraftSegmentGroup>();
			IntersectMode = new List<eIntersectPoints>();
		}

        public GraphNode(System.Windows.Point iP0): this()
        {
			Center = iP0;

			Rays = new List<double>();
			Segments = new List<DraftSegmentGroup>();
			IntersectMode = new List<eIntersectPoints>();
        }

        /// <summary>
        /// Takes the angle pointing away from the node: from P0 to P1 when the node is at P0, the
        /// reverse when the node is at P1, and the segment's own Angle otherwise.
        /// </summary>
        public void AddRay(DraftSegmentGroup iSeg, eIntersectPoints iIntersectCase)
        {
            double segAngle = iSeg.Angle;

            if (iIntersectCase == eIntersectPoints.onPnt0)
				segAngle = Vector.AngleBetween(new Vector(1, 0), iSeg.P1 - iSeg.P0);
			else if (iIntersectCase == eIntersectPoints.onPnt1)
                segAngle = Vector.AngleBetween(new Vector(1, 0), iSeg.P0 - iSeg.P1);

            if (segAngle < 0)
				segAngle += 360;

			// The opposite direction, used when the segment passes through the node; for example,
			// 30 gives 210 and 200 gives 20.
			double segInverseAngle = segAngle - 180;
			if (segInverseAngle < 0)
				segInverseAngle += 360;

			switch (iIntersectCase)
			{
				case eIntersectPoints.onPnt0:
					if (AddAngle(segAngle))
					{
						Segments.Add(iSeg);
						IntersectMode.Add(iIntersectCase);
					}
					break;

				case eIntersectPoints.onPnt1:
					if (AddAngle(segAngle))
					{
						Segments.Add(iSeg);
						IntersectMode.Add(iIntersectCase);
					}
					break;

				// A segment crossing the node adds a ray each way, so it can appear twice in
				// Segments.
				case eIntersectPoints.onInternal:
					if (AddAngle(segAngle))
					{
						Segments.Add(iSeg);
						IntersectMode.Add(iIntersectCase);
					}
					if (AddAngle(segInverseAngle))
					{
						Segments.Add(iSeg);
						IntersectMode.Add(iIntersectCase);
					}
					break;

				// A segment that does not touch the node adds nothing.
				case eIntersectPoints.onExternal:
					break;

				default:
					break;
			}
        }

        /// <summary>
        /// Keeps Rays sorted. BinarySearch returns the complement of the insert position when no
        /// ray matches within tolerance; a near duplicate returns false and is not inserted.
        /// </summary>
        public bool AddAngle(double iAngle)
        {
            int idx = Rays.BinarySearch(iAngle, _comparer);

            if (idx >= 0)
                return false;

            idx = ~idx;
            Rays.Insert(idx, iAngle);

            return true;
        }

		/// <summary>
		/// Compares ray layouts. Without iRotate, angles are matched index by index. With iRotate,
		/// each ray here is tried as the start, angles are measured from that ray and from the
		/// other node's first ray, and this list is walked cyclically. A pair that wraps past 360
		/// also matches: with a tolerance of 2, 0.5 here matches 359.8 there.
		/// </summary>
		public bool IsEqual(GraphNode iObj, double iAngularTolerance, bool iRotate)
		{
			if (Rays.Count != iObj.Rays.Count)
				return false;

			for (int initRot = 0; initRot < (iRotate ? Rays.Count : 1); initRot++)
			{
				int rot = initRot;

				int i1;

				for (i1 = 0; i1 < iObj.Rays.Count; i1++)
				{
					double angle0 = Rays[rot] - (iRotate ? Rays[initRot] : 0);
					if (angle0 < 0)
						angle0 += 360;

					double angle1 = iObj.Rays[i1] - (iRotate ? iObj.Rays[0] : 0);

					if (Math.Abs(angle0 - angle1) > iAngularTolerance && (angle0 >= iAngularTolerance || Math.Abs(angle0 - (360 - angle1)) > iAngularTolerance))
						break;

					rot++;
					if (rot >= Rays.Count)
						rot = 0;
				}

				if (i1 == iObj.Rays.Count)
					return true;
			}

			return false;
		}

        public void AddComponent(DraftComponent iComp)
        {
            // Replaces the box with the component's bounding box rather than merging it with an
            // earlier one.
            double minSegX, maxSegX, minSegY, maxSegY;
            iComp.GetBoundingBox(out minSegX, out maxSegX, out minSegY, out maxSegY);

            Point pMin = new Point(minSegX, minSegY);
            Point pMax = new Point(maxSegX, maxSegY);

            Box[0] = pMin;
            Box[1] = pMax;
        }

		/// <summary>
		/// Rotates a sorted ray list to start just after the widest gap between neighbours,
		/// counting the gap that wraps past 360, and measures every angle from that start. Example:
		/// [0, 90, 300] has gaps of 60 (wrapping), 90 and 210, so it starts at 300 and gives [0,
		/// 60, 150]. An empty list throws at iRay[idx].
		/// </summary>
		public static List<double> Normalize(List<double> iRay)
		{
			double max = 0;
			int idx = 0;

			//Take into account first & last
			if (iRay.Count > 1)
				max = iRay[0] - (iRay[iRay.Count - 1] - 360);

			//Middle angles
			for (int i = 1; i < iRay.Count; i++)
			{
				double dif = iRay[i] - iRay[i - 1];

				if (max < dif)
				{
					max = dif;
					idx = i;
				}
			}

			List<double> res = new List<double>(iRay.Count);
			double initAngle = iRay[idx];

			//Reorder starting in initAngle
			for (int i = idx; i < iRay.Count; i++)
				res.Add(iRay[i] - initAngle);

			for (int i = 0; i < idx; i++)
				res.Add(iRay[i] - initAngle + 360);

			return res;
		}

        /// <summary>
        /// True when either endpoint lies inside the box, edges included; a segment crossing the
        /// box with both ends outside gives false.
        /// </summary>
        public bool IsIntersect(DraftSegment iSeg)
        {
            if (Box[0].X <= iSeg.P0.X && iSeg.P0.X <= Box[1].X && Box[0].Y <= iSeg.P0.Y && iSeg.P0.Y <= Box[1].Y)
                return true;
            if (Box[0].X <= iSeg.P1.X && iSeg.P1.X <= Box[1].X && Box[0].Y <= iSeg.P1.Y && iSeg.P1.Y <= Box[1].Y)
                return true;

            return false;
        }
    }
}
