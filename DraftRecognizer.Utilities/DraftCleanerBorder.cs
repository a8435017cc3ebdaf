/*
 * Deletes two kinds of drawing furniture from the shared segment lists. The first is a rectangular
 * frame whose start line is a long horizontal with small Y, removed together with everything it
 * encloses. The second is a dimension line recognised by symmetric arrowheads on an axis-aligned
 * segment. RemoveBorders walks from each start line through crossing perpendicular lines, collects
 * boxes, and finally keeps only segments that lie outside every box. RemoveArrowDimensions builds
 * an IncidenceGraph3 over _segments, finds arrows with the nested Arrow class and the wing
 * helpers, records trims on extension lines as SegmentOperation objects, and hands deleted ids to
 * Clear. _horizontal and _vertical are views of _segments that each pass rebuilds after editing
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace DraftRecognizer.Utilities
{
  public partial class DraftCleaner
  {
    private const double _maxSegmentLength = 0.85;

    /// <summary>
    /// Page size; RemoveBorders derives its start-line thresholds from it and passes its area to
    /// each BoundingBox.
    /// </summary>
    private Size _sz;
    /// <summary>
    /// The list handed to the constructor, edited in place, so removals and trims are seen through
    /// the caller's list.
    /// </summary>
    private List<DraftSegment> _segments;
    /// <summary>
    /// Horizontal and vertical subsets of _segments; RemoveBorders also deletes visited frame lines
    /// from them while walking, and they are rebuilt from _segments when a pass ends.
    /// </summary>
    private List<DraftSegment> _horizontal;
    private List<DraftSegment> _vertical;
    /// <summary>
    /// Per-pass scratch lists of lines already swept inside a found box; RemoveDimensions reuses
    /// both as angle buckets, and Clear empties them.
    /// </summary>
    private List<DraftSegment> _removedHorizontal;
    private List<DraftSegment> _removedVertical;

    /// <summary>
    /// Ids queued for deletion and applied by Clear; RemoveTables instead stores list indices in it
    /// for its own removal loop.
    /// </summary>
    private List<int> _removed;

    #region Border Lines

    /// <summary>
    /// Widens the horizontal segment's bounding box by its thickness plus iGap and tests overlap
    /// with the thickened vertical segment. The vertical span is read from P0.Y to P1.Y, so the
    /// vertical is expected to have P0 at the smaller Y. Example: horizontal (10,50)-(90,50),
    /// thickness 1, gap 1 gives x 8..92 and y 48..52; a vertical at x 20 from y 0 to 100 with
    /// thickness 1 passes all four tests.
    /// </summary>
    private static bool IsIntersectedVH(DraftSegment iSegV, DraftSegment iSegH, double iGap)
    {
      double posXmin = Math.Min(iSegH.P0.X, iSegH.P1.X) - iSegH.Thickness - iGap;
      double posXmax = Math.Max(iSegH.P0.X, iSegH.P1.X) + iSegH.Thickness + iGap;

      double posYmin = Math.Min(iSegH.P0.Y, iSegH.P1.Y) - iSegH.Thickness - iGap;
      double posYmax = Math.Max(iSegH.P0.Y, iSegH.P1.Y) + iSegH.Thickness + iGap;

      return ((posXmin <= iSegV.P0.X + iSegV.Thickness) &&
        (iSegV.P0.X - iSegV.Thickness <= posXmax) &&
        (iSegV.P0.Y - iSegV.Thickness <= posYmax) &&
        (posYmin <= iSegV.P1.Y + iSegV.Thickness));
    }

    /// <summary>
    /// True only when one endpoint lies inside the closed rectangle; a segment that crosses the
    /// rectangle with both ends outside returns false.
    /// </summary>
    public static bool IsIntersected(double iXmin, double iXmax, double iYmin, double iYmax, DraftSegment iSeg)
    {
      return
        (iXmin <= iSeg.P0.X && iSeg.P0.X <= iXmax && iYmin <= iSeg.P0.Y && iSeg.P0.Y <= iYmax) ||
        (iXmin <= iSeg.P1.X && iSeg.P1.X <= iXmax && iYmin <= iSeg.P1.Y && iSeg.P1.Y <= iYmax);
    }

    /// <summary>
    /// Puts iSeg in the horizontal or vertical role of IsIntersectedVH by its own orientation, with
    /// a fixed gap of one unit; a segment that is not horizontal goes in the vertical role.
    /// </summary>
    private static List<DraftSegment> GetIntersected(DraftSegment iSeg, List<DraftSegment> iOthers)
    {
      if (iSeg.IsHorizontal) return iOthers.FindAll(x => IsIntersectedVH(x, iSeg, 1));
      else return iOthers.FindAll(x => IsIntersectedVH(iSeg, x, 1));
    }

    /// <summary>
    /// Offset between two parallel axis lines, measured at their P0 points only: the Y difference
    /// when the first is horizontal, otherwise the X difference.
    /// </summary>
    private static double GetDistanceVH(DraftSegment iSeg0, DraftSegment iSeg1)
    {
      if (iSeg0.IsHorizontal) return Math.Abs(iSeg0.P0.Y - iSeg1.P0.Y);
      else return Math.Abs(iSeg0.P0.X - iSeg1.P0.X);
    }

    /// <summary>
    /// Returns the lines of iOthers that cross iSeg, ordered by distance from iBase when one is
    /// given, otherwise along iSeg by P0. Neighbours in that order that lie closer than their
    /// summed thickness are treated as one doubled line, and only the longer is kept. Example:
    /// verticals at x 10 (length 80) and x 11 (length 60), both 1 thick, are offset by 1, which is
    /// below 2, so the 60 one is dropped.
    /// </summary>
    private static List<DraftSegment> GetSortedIntersected(DraftSegment iBase, DraftSegment iSeg, List<DraftSegment> iOthers)
    {
      var result = GetIntersected(iSeg, iOthers);

      if (iBase != null)
        result.Sort((x, y) => GetDistanceVH(x, iBase).CompareTo(GetDistanceVH(y, iBase)));
      else if (iSeg.IsHorizontal)
        result.Sort((x, y) => x.P0.X.CompareTo(y.P0.X));
      else if (iSeg.IsVertical)
        result.Sort((x, y) => x.P0.Y.CompareTo(y.P0.Y));

      for (int i = 0; i < result.Count - 1; i++)
      {
        if (GetDistanceVH(result[i], result[i + 1]) < result[i].Thickness + result[i + 1].Thickness)
        {
          if (result[i].Length >= result[i + 1].Length) result.RemoveAt(i + 1);
          else result.RemoveAt(i);
          // Steps back so the element that moved into position i is compared with its new
          // neighbour.
          i--;
        }
      }

      return result;
    }

    /// <summary>
    /// Start lines are horizontals at least half the page width whose P0 lies above Y = min(100,
    /// half the height), taken from the largest Y first. When several qualify, those under 80% of
    /// the longest are dropped. Example: on a 1000 by 800 page with candidates of lengths 900, 700
    /// and 500 the bound is 720, so only the 900 line starts a walk.
    /// </summary>
    public void RemoveBorders()
    {
      double maxPosY = Math.Min(100, 0.5 * _sz.Height);

      var tmp0 = _horizontal.FindAll(x => x.Length >= 0.5 * _sz.Width && x.P0.Y < maxPosY);
      tmp0.Sort((x, y) => y.P0.Y.CompareTo(x.P0.Y));

      if (tmp0.Count > 1)
      {
        double maxWidth = tmp0.Max(x => x.Length);
        tmp0.RemoveAll(x => x.Length < 0.8 * maxWidth);
      }

      // A later walk finds its start already gone if an earlier walk took it, and returns at once.
      foreach (int i in tmp0.Select(x => x.Id))
      {
        RemoveBorders(i);
      }
    }

    /// <summary>
    /// Walks a stack of frame sides. For a popped side seg0 it takes the farthest crossing
    /// perpendicular seg1, then each parallel line seg0b crossing seg1 from the farthest inward,
    /// then the perpendicular seg0a crossing seg0b farthest from seg1, which closes the box. Lines
    /// inside the box that touch its sides are struck from the candidate lists, and the other three
    /// sides are pushed so adjacent boxes are found. At the end every segment not outside some box
    /// is deleted.
    /// </summary>
    private void RemoveBorders(int iStartSeg)
    {
      var seg0 = _horizontal.Find(x => x.Id == iStartSeg);
      if (seg0 == null) return;

      BoundingBox newBox;

      _removedHorizontal.Clear();
      _removedVertical.Clear();

      List<DraftSegment> lstStartSegs = new List<DraftSegment>();
      lstStartSegs.Add(seg0);

      List<DraftSegment> lstLines1 = null;
      List<DraftSegment> lstLines3 = null;
      List<BoundingBox> lstBox = new List<BoundingBox>();

      List<DraftSegment> removed = null;

      DraftSegment seg0a, seg0b;
      // Distinct after each step drops repeats pushed by several boxes that share a side.
      for (; lstStartSegs.Count != 0; lstStartSegs = lstStartSegs.Distinct().ToList())
      {
        seg0 = lstStartSegs[lstStartSegs.Count - 1]; lstStartSegs.RemoveAt(lstStartSegs.Count - 1);

        bool isHorizontal = seg0.IsHorizontal;
        // Removed from the orientation lists only, so later searches cannot pick this side again;
        // _segments keeps it until the final sweep.
        if (isHorizontal) _horizontal.RemoveAll(x => x.Id == seg0.Id);
        else _vertical.RemoveAll(x => x.Id == seg0.Id);

        if (isHorizontal) lstLines1 = GetSortedIntersected(null, seg0, _vertical);
        else lstLines1 = GetSortedIntersected(null, seg0, _horizontal);

        // Perpendiculars already swept inside an earlier box cannot be frame sides.
        if (isHorizontal)
          lstLines1.RemoveAll(x => _removedVertical.Contains(x));
        else
          lstLines1.RemoveAll(x => _removedHorizontal.Contains(x));

        // A box needs at least two perpendicular lines across seg0; each round tries the last one
        // as the far side and discards it at the end of the round.
        while (lstLines1.Count > 1)
        {
          DraftSegment seg1 = lstLines1[lstLines1.Count - 1];

          if (isHorizontal)
            lstLines3 = GetSortedIntersected(seg0, seg1, _horizontal);
          else
            lstLines3 = GetSortedIntersected(seg0, seg1, _vertical);

          if (isHorizontal)
            lstLines3.RemoveAll(x => _removedHorizontal.Contains(x));
          else
            lstLines3.RemoveAll(x => _removedVertical.Contains(x));

          while (lstLines3.Count > 0)
          {
            seg0b = lstLines3[lstLines3.Count - 1]; lstLines3.RemoveAt(lstLines3.Count - 1);

            // Lines of lstLines1 that cross seg0b, ordered by distance from seg1; seg1 itself
            // normally sorts first at distance zero, so a second entry is needed for a separate
            // opposite side.
            var lstSeg3 = GetSortedIntersected(seg1, seg0b, lstLines1);
            if (lstSeg3.Count >= 2)
            {
              seg0a = lstSeg3[lstSeg3.Count - 1];

              // The four sides, in the order seg0, seg0a, seg0b, seg1, with the page area.
              newBox = new BoundingBox(seg0, seg0a, seg0b, seg1, _sz.Width * _sz.Height);
              lstBox.Add(newBox);

              // For a horizontal seg0, verticals crossing the two horizontal sides and horizontals
              // crossing the two vertical sides that lie inside the box are marked as swept. They
              // are dropped from the candidate lists and the stack, so inner grid lines are not
              // taken for new frame sides.
              if (isHorizontal)
              {
                removed = GetIntersected(seg0, _vertical);
                removed.AddRange(GetIntersected(seg0b, _vertical));
                removed.RemoveAll(x => _removedHorizontal.Contains(x));
                removed.RemoveAll(x => !newBox.IsInner(x));

                _removedVertical.AddRange(removed.Distinct());
                lstLines1.RemoveAll(x => removed.Contains(x));
                lstStartSegs.RemoveAll(x => removed.Contains(x));

                removed = GetIntersected(seg0a, _horizontal);
                removed.AddRange(GetIntersected(seg1, _horizontal));
                removed.RemoveAll(x => _removedVertical.Contains(x));
                removed.RemoveAll(x => !newBox.IsInner(x));

                _removedHorizontal.AddRange(removed.Distinct());
                lstLines3.RemoveAll(x => removed.Contains(x));
                lstStartSegs.RemoveAll(x => removed.Contains(x));
              }
              else
              {
                // The same sweep with the roles swapped for a vertical seg0.
                removed = GetIntersected(seg0a, _vertical);
                removed.AddRange(GetIntersected(seg1, _vertical));
                removed.RemoveAll(x => _removedHorizontal.Contains(x));
                removed.RemoveAll(x => !newBox.IsInner(x));

                _removedVertical.AddRange(removed.Distinct());
                lstLines3.RemoveAll(x => removed.Contains(x));
                lstStartSegs.RemoveAll(x => removed.Contains(x));

                removed = GetIntersected(seg0, _horizontal);
                removed.AddRange(GetIntersected(seg0b, _horizontal));
                removed.RemoveAll(x => _removedVertical.Contains(x));
                removed.RemoveAll(x => !newBox.IsInner(x));

                _removedHorizontal.AddRange(removed.Distinct());
                lstLines1.RemoveAll(x => removed.Contains(x));
                lstStartSegs.RemoveAll(x => removed.Contains(x));
              }

              // The three new sides become start segments, so boxes sharing a side with this one
              // are found too.
              if (!lstStartSegs.Contains(seg0a)) lstStartSegs.Add(seg0a);
              if (!lstStartSegs.Contains(seg0b)) lstStartSegs.Add(seg0b);
              if (!lstStartSegs.Contains(seg1)) lstStartSegs.Add(seg1);
            }
          }

          lstLines1.RemoveAll(x => x.Id == seg1.Id);
        }
      }

      // Applies the boxes: a segment survives only when every box reports it as outer.
      foreach (var box in lstBox)
      {
        _segments.RemoveAll(x => !box.IsOuter(x));
      }

      // Rebuilt from the edited _segments so the next pass sees current lists.
      _horizontal = _segments.FindAll(x => x.IsHorizontal);
      _vertical = _segments.FindAll(x => x.IsVertical);
    }

    #endregion

    #region Arrows

    /// <summary>
    /// Candidate arrowhead: two wing segments of the graph that meet at a head point, judged
    /// against a symmetry axis. IsGood is set only when the constructor runs to its end; on an
    /// early return Segments stays null, so callers read Segments only from good arrows.
    /// </summary>
    private class Arrow
    {
      public readonly double Angle;
      public readonly Point HeadPoint;
      public readonly int HeadNode;
      public readonly bool IsGood;

      private readonly int _wing0;
      private readonly int _wing1;

      public List<int> Segments { get; private set; }

      public Arrow(DraftSegment iSymAxis, int iWing0, int iWing1, IncidenceGraph3 iGraph)
      {
        // Equal wings cannot form a head.
        if (iWing0 == iWing1) return;

        if (!GetCommonPoint(
          iWing0,
          iWing1,
          iGraph,
          out HeadNode,
          out HeadPoint))
          return;

        _wing0 = iWing0;
        _wing1 = iWing1;

        Segments = new List<int>(5);

        DraftSegment seg0 = iGraph.getSegment(iWing0);
        DraftSegment seg1 = iGraph.getSegment(iWing1);

        // Angle is the absolute angle in degrees between the axis direction and the first wing's
        // vector at the head point, so it lies in 0..180.
        Vector vec = seg0.GetVector(HeadPoint);
        Angle = Math.Abs(Vector.AngleBetween(iSymAxis.Dir, vec));

        // Accepts wings within _maxWingAngle of the axis or within 15 degrees of the reverse
        // direction. Example: 10 or 170 degrees pass, and 20 degrees is rejected.
        if (Angle > _maxWingAngle && Angle < 165) return;

        CollectInternalSegments(iGraph);

        IsGood = true;
      }

      /// <summary>
      /// Looks for a shared point within the summed thickness. It tries seg0.P0 against both ends
      /// of seg1, then seg0.P1, then the two midpoints, and reports the graph node of the end that
      /// matched. Example: thicknesses 1 and 1 give eps 2, so ends at (10,10) and (11,11), 1.41
      /// apart, meet at (10,10).
      /// </summary>
      private bool GetCommonPoint(int iSeg0, int iSeg1, IncidenceGraph3 iGraph, out int oNode, out Point oPoint)
      {
        DraftSegment seg0 = iGraph.getSegment(iSeg0);
        DraftSegment seg1 = iGraph.getSegment(iSeg1);

        double eps = seg0.Thickness + seg1.Thickness;
        oPoint = seg0.P0;
        oNode = iGraph.getSegmentNode0(iSeg0);

        if ((seg0.P0 - seg1.P0).Length <= eps || (seg0.P0 - seg1.P1).Length <= eps) return true;

        if ((seg0.P1 - seg1.P0).Length <= eps || (seg0.P1 - seg1.P1).Length <= eps)
        {
          oPoint = seg0.P1;
          oNode = iGraph.getSegmentNode1(iSeg0);
          return true;
        }

        oPoint = seg0.P0 + 0.5 * (seg0.P1 - seg0.P0);
        if ((oPoint - (seg1.P0 + 0.5 * (seg1.P1 - seg1.P0))).Length <= eps)
        {
          oNode = iGraph.getSegmentNodeE(iSeg0);
          return true;
        }

        return false;
      }

      /// <summary>
      /// Grows Segments from the two wings by alternating breadth-first steps. Queued segments
      /// contribute both end nodes, and each node contributes those of its segments that the wings'
      /// bounding box does not report as outer. The loop ends when every collected node has been
      /// expanded.
      /// </summary>
      private void CollectInternalSegments(IncidenceGraph3 iGraph)
      {
        BoundingBox box = new BoundingBox(new DraftSegment[] { iGraph.getSegment(_wing0), iGraph.getSegment(_wing1) });

        List<int> lstNodes = new List<int>();
        Segments.Add(_wing0);
        Segments.Add(_wing1);

        int idxSeg = 0;
        int idxNode = 0;
        int node;
        while (idxSeg <= Segments.Count && idxNode <= lstNodes.Count)
        {
          if (idxSeg < Segments.Count)
          {
            node = iGraph.getSegmentNode0(Segments[idxSeg]);
            if (!lstNodes.Contains(node)) lstNodes.Add(node);
            node = iGraph.getSegmentNode1(Segments[idxSeg]);
            if (!lstNodes.Contains(node)) lstNodes.Add(node);
            idxSeg++;
          }
          else
          {
            // All segments and nodes are processed.
            if (idxNode >= lstNodes.Count) break;

            var lst = iGraph.GetAllSegmentsByPointNode(lstNodes[idxNode]);
            idxNode++;

            foreach (var idx in lst)
            {
              if (Segments.Contains(idx)) continue;
              if (box.IsOuter(iGraph.getSegment(idx))) continue;
              Segments.Add(idx);
            }
          }
        }
      }
    }

    /// <summary>
    /// Expresses each segment's ends in the frame of iBase: X along Dir and Y along Perp, measured
    /// from iBase.P0. Each pair is ordered by X so that Key is the near end, and the results keep
    /// the order of iSegments. Example: with Dir (1,0) and Perp (0,1), a segment (5,3)-(2,1) gives
    /// Key (2,1) and Value (5,3).
    /// </summary>
    private void ProjectSegmentsOnSegment(DraftSegment iBase, IncidenceGraph3 iGraph, List<int> iSegments, out List<KeyValuePair<Point, Point>> oResults)
    {
      oResults = new List<KeyValuePair<Point, Point>>(iSegments.Count);

      foreach (var sg in iSegments)
      {
        Vector vec0 = (iGraph.getSegment(sg).P0 - iBase.P0);
        Vector vec1 = (iGraph.getSegment(sg).P1 - iBase.P0);
        Point p0 = new Point(vec0 * iBase.Dir, vec0 * iBase.Perp);
        Point p1 = new Point(vec1 * iBase.Dir, vec1 * iBase.Perp);
        if (p0.X < p1.X) oResults.Add(new KeyValuePair<Point, Point>(p0, p1));
        else oResults.Add(new KeyValuePair<Point, Point>(p1, p0));
      }
    }

    /// <summary>
    /// Keeps only upper wings that have a mirror image among the lower wings across the base line:
    /// both projected ends match in X within the base thickness and have opposite Y. On return both
    /// lists hold the pairs at the same indices, and one lower wing can pair with several upper
    /// wings. An empty side clears both lists. Example: with tolerance 1, projected upper
    /// (3,2)-(8,0.2) mirrors lower (3,-2)-(8,-0.1).
    /// </summary>
    private void FilterSymmetric(DraftSegment iBase, IncidenceGraph3 iGraph, List<int> iUpper, List<int> iLower)
    {
      if (iUpper.Count == 0 || iLower.Count == 0)
      {
        iUpper.Clear();
        iLower.Clear();
        return;
      }

      List<KeyValuePair<int, int>> lstReset = new List<KeyValuePair<int, int>>(iUpper.Count);

      List<KeyValuePair<Point, Point>> up;
      ProjectSegmentsOnSegment(iBase, iGraph, iUpper, out up);

      List<KeyValuePair<Point, Point>> lw;
      ProjectSegmentsOnSegment(iBase, iGraph, iLower, out lw);

      double tolerance = iBase.Thickness;
      for (int idx = 0; idx < iUpper.Count; idx++)
      {
        var p0 = up[idx].Key;
        var p1 = up[idx].Value;
        int j = lw.FindIndex(x =>
        {
          if (Math.Abs(x.Key.X - p0.X) <= tolerance &&
              Math.Abs(x.Value.X - p1.X) <= tolerance &&
              Math.Abs(x.Key.Y + p0.Y) <= tolerance &&
              Math.Abs(x.Value.Y + p1.Y) <= tolerance)
            return true;

          return false;
        });

        if (j >= 0)
        {
          lstReset.Add(new KeyValuePair<int, int>(iUpper[idx], iLower[j]));
        }
      }

      iUpper.Clear();
      iLower.Clear();

      foreach (var pair in lstReset)
      {
        iUpper.Add(pair.Key);
        iLower.Add(pair.Value);
      }
    }

    /// <summary>
    /// Collects the segments at the given nodes as wing candidates for one side of iBase. Segments
    /// nearly parallel to the base, with |Perp·Dir| at most 0.035 (about two degrees), are dropped.
    /// So are segments up to _maxWingSz long that reach past the base line by more than iTolerance
    /// on the wrong side; isUp 1 wants the Perp side, and -1 the other side. A segment reached from
    /// several nodes appears more than once.
    /// </summary>
    private List<int> GetWings(DraftSegment iBase, List<int> iNodes, IncidenceGraph3 iGraph, int isUp, double iTolerance)
    {
      List<int> result = new List<int>();

      foreach (var node in iNodes)
      {
        result.AddRange(iGraph.GetAllSegmentsByPointNode(node));
      }

      result.RemoveAll(x => iGraph.getSegment(x).Length < _minWingSz && iGraph.getSegment(x).Length > 50);
      result.RemoveAll(x => Math.Abs(iBase.Perp * iGraph.getSegment(x).Dir) <= 0.035);
      result.RemoveAll(x => iGraph.getSegment(x).Length <= _maxWingSz &&
        (isUp * iBase.Perp * (iGraph.getSegment(x).P0 - iBase.P0) < -iTolerance ||
         isUp * iBase.Perp * (iGraph.getSegment(x).P1 - iBase.P0) < -iTolerance));

      return result;
    }

    /// <summary>
    /// For each segment at the arrow's head node that is perpendicular to the axis, makes or reuses
    /// one SegmentOperation per segment id in oCutSegments. On first creation, far ends joined to
    /// other segments and segments at its middle node are recorded as points to keep. Every arrow
    /// reaching the segment adds its own segments' crossings as points to remove, so SetCut later
    /// trims the extension line back from the arrow.
    /// </summary>
    private void FindPerpendicularInPoints(int iSegment, Arrow iArrow, IncidenceGraph3 iGraph, List<SegmentOperation> oCutSegments)
    {
      DraftSegment objStart = iGraph.getSegment(iSegment);

      var lstPerp = iGraph.GetAllSegments(iArrow.HeadNode);
      lstPerp = lstPerp.FindAll(x => objStart.IsPerpendicular(iGraph.getSegment(x)));

      foreach (var idx in lstPerp)
      {
        DraftSegment objPerp = iGraph.getSegment(idx);

        var objCut = oCutSegments.Find(x => x.Id == objPerp.Id);
        if (objCut == null)
        {
          objCut = new SegmentOperation(objPerp);
          oCutSegments.Add(objCut);
          int node;

          // Parameter 0 or 1 marks the end at P0 or at P1; the head end itself is skipped.
          node = iGraph.getSegmentNode0(idx);
          if (node != iArrow.HeadNode && iGraph.GetAllSegments(node).Count > 1)
            objCut.AddIntersectionPoint(0, false);
          node = iGraph.getSegmentNode1(idx);
          if (node != iArrow.HeadNode && iGraph.GetAllSegments(node).Count > 1)
            objCut.AddIntersectionPoint(1, false);

          node = iGraph.getSegmentNodeE(idx);
          objCut.AddIntersectionPoints(iGraph.GetAllSegments(node).Select(x => iGraph.getSegment(x)).ToList(), false);
        }

        objCut.AddIntersectionPoints(iArrow.Segments.Select(x => iGraph.getSegment(x)).ToList(), true);
      }
    }

    /// <summary>
    /// Handles arrows whose wings meet at one node of the axis: sides 0 and 1 use the end nodes,
    /// and side 2 uses the node from getSegmentNodeE. Wings on the two sides are paired by
    /// FilterSymmetric, and each pair that builds a good Arrow is added.
    /// </summary>
    private void FindAllSymmetricArrows1(int iSegment, int iSide, IncidenceGraph3 iGraph, List<Arrow> oArrows)
    {
      DraftSegment objStart = iGraph.getSegment(iSegment);
      double tolerance = objStart.Thickness;

      List<int> lstEdges = new List<int>(1);
      lstEdges.Add(
        iSide == 0 ? iGraph.getSegmentNode0(iSegment) :
        iSide == 1 ? iGraph.getSegmentNode1(iSegment) :
        iGraph.getSegmentNodeE(iSegment));

      List<int> lstUp = GetWings(objStart, lstEdges, iGraph, 1, tolerance);
      List<int> lstLw = GetWings(objStart, lstEdges, iGraph, -1, tolerance);

      FilterSymmetric(objStart, iGraph, lstUp, lstLw);
      for (int i = 0; i < lstUp.Count; i++)
      {
        Arrow wings = new Arrow(objStart, lstUp[i], lstLw[i], iGraph);
        if (wings.IsGood)
        {
          oArrows.Add(wings);
        }
      }
    }

    /// <summary>
    /// Handles arrows whose wings hang from the ends of a short bar perpendicular to the axis at
    /// one end. A bar counts when it is shorter than _maxWingSz and centred on the end point within
    /// the axis thickness. Its far node on the Perp side feeds the upper wings and the other node
    /// feeds the lower wings. The bars themselves are removed from the wing lists before pairing.
    /// </summary>
    private void FindAllSymmetricArrows2(int iSegment, int iSide, IncidenceGraph3 iGraph, List<Arrow> oArrows)
    {
      DraftSegment objStart = iGraph.getSegment(iSegment);
      double tolerance = objStart.Thickness;

      int node = iSide == 0 ? iGraph.getSegmentNode0(iSegment) : iGraph.getSegmentNode1(iSegment);
      Point pnt = iSide == 0 ? objStart.P0 : objStart.P1;

      var lstPerp = iGraph.GetAllSegmentsByEdgeNode(node);
      lstPerp = lstPerp.FindAll(x => objStart.IsPerpendicular(iGraph.getSegment(x)) && iGraph.getSegment(x).Length < _maxWingSz);

      if (lstPerp.Count == 0) return;

      List<int> lstUpPerp = new List<int>(lstPerp.Count);
      List<int> lstLowPerp = new List<int>(lstPerp.Count);
      foreach (var idxPerp in lstPerp)
      {
        DraftSegment objPerp = iGraph.getSegment(idxPerp);

        // Example: end (0,0) and bar (0,-6)-(0,6) give distances 6 and 6, so the bar is centred.
        if (Math.Abs((objPerp.P0 - pnt).Length - (objPerp.P1 - pnt).Length) > tolerance) continue;

        if ((objStart.Perp * (objPerp.P0 - pnt)) > 0)
        {
          lstUpPerp.Add(iGraph.getSegmentNode0(idxPerp));
          lstLowPerp.Add(iGraph.getSegmentNode1(idxPerp));
        }
        else
        {
          lstUpPerp.Add(iGraph.getSegmentNode1(idxPerp));
          lstLowPerp.Add(iGraph.getSegmentNode0(idxPerp));
        }
      }

      if (lstUpPerp.Count == 0) return;

      var lstUp = GetWings(objStart, lstUpPerp, iGraph, 1, tolerance);
      lstUp.RemoveAll(x => lstPerp.Contains(x));

      var lstLw = GetWings(objStart, lstLowPerp, iGraph, -1, tolerance);
      lstLw.RemoveAll(x => lstPerp.Contains(x));

      FilterSymmetric(objStart, iGraph, lstUp, lstLw);

      for (int i = 0; i < lstUp.Count; i++)
      {
        Arrow wings = new Arrow(objStart, lstUp[i], lstLw[i], iGraph);
        if (wings.IsGood)
        {
          oArrows.Add(wings);
        }
      }
    }

    /// <summary>
    /// Only axis-aligned segments at least _minCellSize long are tried. All five placements add to
    /// one list, and more than one arrow is needed. Then the axis, every arrow's segments and the
    /// cuts on perpendicular lines at each head are reported. oRemoved is cleared only after the
    /// guards, so callers read it only on true.
    /// </summary>
    private bool FindAllSymmetricArrows(int iStartSeg, IncidenceGraph3 iGraph,
      List<DraftSegment> oRemoved, List<SegmentOperation> oCutSegments)
    {
      DraftSegment objStart = iGraph.getSegment(iStartSeg);
      if (!objStart.IsHorizontal && !objStart.IsVertical) return false;
      if (objStart.Length < _minCellSize) return false;

      oRemoved.Clear();

      // Try all segment extremum points
      List<Arrow> lstArrows = new List<Arrow>();

      FindAllSymmetricArrows1(iStartSeg, 0, iGraph, lstArrows);
      FindAllSymmetricArrows1(iStartSeg, 1, iGraph, lstArrows);
      FindAllSymmetricArrows1(iStartSeg, 2, iGraph, lstArrows);
      FindAllSymmetricArrows2(iStartSeg, 0, iGraph, lstArrows);
      FindAllSymmetricArrows2(iStartSeg, 1, iGraph, lstArrows);

      if (lstArrows.Count > 1)
      {
        // Filter SymAxis counter-example. The line may be the part of the dimension arrowhead
        oRemoved.Add(objStart);

        foreach (var objArrow in lstArrows)
        {
          oRemoved.AddRange(objArrow.Segments.Select(x => iGraph.getSegment(x)));
          FindPerpendicularInPoints(iStartSeg, objArrow, iGraph, oCutSegments);
        }

        return true;
      }

      return false;
    }

    /// <summary>
    /// Builds one graph over the current segments and tests each graph index as an axis. Operations
    /// are resolved only after every axis has been scanned, because several arrows can add points
    /// to one operation. SetCut runs on all operations before any CutSegment. Trimmed segments are
    /// edited in place, while deleted ones and all collected arrow pieces are queued by id and
    /// removed in Clear.
    /// </summary>
    public void RemoveArrowDimensions()
    {
      IncidenceGraph3 g = new IncidenceGraph3();
      g.AddSegments(_segments);
      g.createGraph();

      List<DraftSegment> toClear = new List<DraftSegment>();
      List<SegmentOperation> cut = new List<SegmentOperation>();
      List<DraftSegment> lstTmp = new List<DraftSegment>();
      for (int idx = 0; idx < g.getNbSegments(); idx++)
      {
        if (FindAllSymmetricArrows(idx, g, lstTmp, cut))
        {
          toClear.AddRange(lstTmp);
        }
      }

      foreach (var op in cut)
      {
        if (op.Status == eOperations.Undefined) op.SetCut();
      }

      foreach (var op in cut)
      {
        if (op.Status == eOperations.Cut) op.CutSegment();
        else if (op.Status == eOperations.Delete) _removed.Add(op.Id);
      }

      _removed.AddRange(toClear.Select(x => x.Id));

      Clear();
    }

    #endregion
  }
}
