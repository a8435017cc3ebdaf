/*
 * Removes leader notes, meaning horizontal shelf lines with leaders or arrowheads, found on an
 * IncidenceGraph3 built from the current segments. RemoveNotes picks one of two passes by the
 * amount of text. Each pass tests every graph segment as a shelf against the CheckNotePattern
 * rules, queues the reported segments by id, applies trims collected as SegmentOperation objects,
 * and calls Clear. A pattern may fill its output list before rejecting, so callers read the list
 * only when the check returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace DraftRecognizer.Utilities
{
  public partial class DraftCleaner
  {
    /// <summary>
    /// Shelf under a text: the segment must underline some DraftText, be horizontal and at least
    /// _minCellSize long, have no edges at its end nodes, and have at most one long segment at its
    /// middle node. Verticals at the end nodes are ignored, and another horizontal rejects the
    /// shelf. A slanted segment is taken when its middle node lists more than one segment, when it
    /// is longer than 12, or when its far node lacks exactly two segments and two vertices. A short
    /// slanted piece ending in such a node rejects the shelf.
    /// </summary>
    private bool CheckNotePattern1(List<DraftText> iText, int iStart, IncidenceGraph3 iGraph, List<DraftSegment> oRemoved)
    {
      oRemoved.Clear();

      DraftSegment objStart = iGraph.getSegment(iStart);

      if (iText.FindIndex(y => y.IsUnderline(objStart)) < 0) return false;

      if (!objStart.IsHorizontal || objStart.Length < _minCellSize) return false;

      List<int> lstDim;
      int start = iGraph.getSegmentNode0(iStart);
      int finish = iGraph.getSegmentNode1(iStart);
      if (iGraph.GetNbEdgesInNode(start) > 0 || iGraph.GetNbEdgesInNode(finish) > 0)
        return false;

      if (CheckForIntersection1(iStart, iGraph) > 1)
        return false;

      lstDim = iGraph.GetAllSegmentsByPointNode(start);

      lstDim.AddRange(iGraph.GetAllSegmentsByPointNode(finish));
      foreach (var idx in lstDim)
      {
        if (idx == iStart) continue;

        var obj = iGraph.getSegment(idx);
        if (obj.IsVertical) continue;

        if (obj.IsHorizontal) return false;

        if (iGraph.getNodeNbSegments(iGraph.getSegmentNodeE(idx)) > 1)
        {
          oRemoved.Add(obj);
        }
        else if (obj.Length > 12)
        {
          oRemoved.Add(obj);
        }
        else
        {
          int node = iGraph.getSegmentNode0(idx);
          if (node == start || node == finish) node = iGraph.getSegmentNode1(idx);

          if (iGraph.getNodeNbSegments(node) != 2)
          {
            oRemoved.Add(obj);
          }
          else if (iGraph.GetNbVerticesInNode(node) != 2)
          {
            oRemoved.Add(obj);
          }
          else
          {
            return false;
          }
        }
      }

      // Nothing taken means there is no leader, so the shelf stays.
      if (oRemoved.Count == 0) return false;

      oRemoved.Add(objStart);

      return true;
    }

    /// <summary>
    /// Counts segments at least _minCellSize long listed at the segment's middle node.
    /// </summary>
    private int CheckForIntersection1(int iStart, IncidenceGraph3 iGraph)
    {
      int finish = iGraph.getSegmentNodeE(iStart);

      int nbCrossSegments = 0;
      for (int i = 0; i < iGraph.getNodeNbSegments(finish); i++)
      {
        if (iGraph.getSegment(iGraph.getNodeSegmentIdx(finish, i)).Length < _minCellSize) continue;
        nbCrossSegments++;
      }

      return nbCrossSegments;
    }

    /// <summary>
    /// True when no other segment crosses iSeg away from the ends. Parameters are compared with the
    /// thickness as a fraction of length: crossings beyond either segment by more than that are
    /// ignored, and a crossing inside either segment by more than that returns false. Example:
    /// length 100 and thickness 1 give k 0.01, so a crossing at 0.5 on iSeg returns false.
    /// </summary>
    private bool CheckForIntersection2(DraftSegment iSeg)
    {
      double k = iSeg.Thickness / iSeg.Length;
      double k0, k1;

      foreach (var seg in _segments)
      {
        if (iSeg.Id == seg.Id) continue;
        if (_removedVertical.Contains(seg)) continue;

        if (iSeg.IsIntersected(seg))
        {
          double kOther = seg.Thickness / seg.Length;
          if (DraftSegment.IntersectSegments(iSeg, seg, out k0, out k1))
          {
            // Check for out of bounds
            if (k0 < -k || k0 > 1 + k || k1 < -kOther || k1 > 1 + kOther) continue;

            if ((k0 > k && k0 < 1 - k) || (k1 > kOther && k1 < 1 - kOther))
            {
              return false;
            }
          }
        }
      }

      return true;
    }

    /// <summary>
    /// Same range test, but every crossing is recorded on ioAction at its parameter on iSeg: as a
    /// point to remove when the crossing segment is in iGood, and otherwise as a point to keep.
    /// </summary>
    private void CheckForIntersection3(DraftSegment iSeg, List<DraftSegment> iGood, SegmentOperation ioAction)
    {
      double k = iSeg.Thickness / iSeg.Length;
      double k0, k1;

      foreach (var seg in _segments)
      {
        if (iSeg.Id == seg.Id) continue;
        if (_removedVertical.Contains(seg)) continue;

        if (iSeg.IsIntersected(seg))
        {
          double kOther = seg.Thickness / seg.Length;
          if (DraftSegment.IntersectSegments(iSeg, seg, out k0, out k1))
          {
            // Check for out of bounds
            if (k0 < -k || k0 > 1 + k || k1 < -kOther || k1 > 1 + kOther) continue;

            if (iGood.Contains(seg)) ioAction.AddIntersectionPoint(k0, true);
            else ioAction.AddIntersectionPoint(k0, false);
          }
        }
      }
    }

    /// <summary>
    /// Shelf with a leader at one end: exactly one end node has a single vertex, and nothing long
    /// lies at the middle node. At the other end, every further segment must be neither
    /// perpendicular nor parallel to the shelf. A segment whose far node joins more segments must
    /// be an arrowhead according to CheckNotePattern4. Leaders turning back over the shelf are
    /// marked by side, and three segments with both sides marked reject the shelf.
    /// </summary>
    private bool CheckNotePattern2(int iStart, IncidenceGraph3 iGraph, List<DraftSegment> oRemoved)
    {
      DraftSegment objStart = iGraph.getSegment(iStart);

      if (!objStart.IsHorizontal || objStart.Length < _minCellSize) return false;

      int start = iGraph.getSegmentNode0(iStart);
      int finish = iGraph.getSegmentNode1(iStart);
      int nStart = iGraph.GetNbVerticesInNode(start);
      int nFinish = iGraph.GetNbVerticesInNode(finish);

      if (nStart != 1 && nFinish != 1)
        return false;
      if (nStart == 1 && nFinish == 1)
        return false;

      if (CheckForIntersection1(iStart, iGraph) > 0) return false;

      oRemoved.Clear();
      oRemoved.Add(objStart);

      // start becomes the end node that has more than one vertex.
      if (nStart == 1) start = finish;
      Point pStart = iGraph.getNodePoint(start);
      Vector vStart = objStart.GetVector(pStart);

      bool b0 = false;
      bool b1 = false;

      var lst = iGraph.GetAllSegmentsByPointNode(start);
      if (lst.Count <= 1)
        return false;

      foreach (var idx in lst)
      {
        if (idx == iStart) continue;

        DraftSegment seg = iGraph.getSegment(idx);
        if (objStart.IsPerpendicular(seg))
          return false;
        if (objStart.IsParallel(seg)) return false;

        finish = iGraph.GetSegmentOtherNode(idx, start);

        if (iGraph.GetAllSegmentsByPointNode(finish).Count > 1)
        {
          if (CheckNotePattern4(idx, finish, iGraph, oRemoved))
            continue;
          return false;
        }

        Vector vFinish = seg.GetVector(pStart);
        // Vectors from the joint that make 90 degrees or more are split by the side of the shelf's
        // Perp they fall on.
        if (vStart * vFinish <= 0)
        {
          if (vFinish * objStart.Perp < 0) b1 = true;
          else b0 = true;
        }

        oRemoved.Add(seg);
      }

      if (lst.Count == 3 && b0 && b1) return false;

      // The shelf alone is not a note.
      if (oRemoved.Count == 1) return false;

      return true;
    }

    /// <summary>
    /// Shelf ending in a vertical leader with an arrowhead: the end vertex counts must be 1 and 2
    /// in either order, with nothing long at the middle. The other segment at the two-vertex end
    /// must be vertical and at least _minCellSize long. At its far node, horizontals and verticals
    /// under 5 are taken; the rest must lie within 51 degrees of the leader, with wings beyond 2
    /// degrees on both sides. Horizontals through the tip are then trimmed or deleted by SetCut,
    /// with crossings of taken segments as points to remove.
    /// </summary>
    private bool CheckNotePattern3(int iStart, IncidenceGraph3 iGraph, List<DraftSegment> oRemoved, List<SegmentOperation> oCut)
    {
      oRemoved.Clear();

      DraftSegment objStart = iGraph.getSegment(iStart);

      if (!objStart.IsHorizontal || objStart.Length < _minCellSize) return false;

      int pnt0, pnt1;
      pnt0 = iGraph.getSegmentNode0(iStart);
      pnt1 = iGraph.getSegmentNode1(iStart);
      var nd0 = iGraph.GetNbVerticesInNode(pnt0);
      var nd1 = iGraph.GetNbVerticesInNode(pnt1);
      if ((nd0 != 1 || nd1 != 2) && (nd0 != 2 || nd1 != 1))
        return false;

      if (CheckForIntersection1(iStart, iGraph) > 0) return false;

      if (nd0 == 1) pnt0 = pnt1;

      oRemoved.Add(objStart);
      int idxArrow0;
      idxArrow0 = iGraph.getNodeSegmentIdx(pnt0, 0);
      // The node has two segments; the one that is not the shelf is the leader.
      if (idxArrow0 == iStart) idxArrow0 = iGraph.getNodeSegmentIdx(pnt0, 1);
      var objArrow0 = iGraph.getSegment(idxArrow0);
      if (!objArrow0.IsVertical || objArrow0.Length < _minCellSize)
        return false;
      pnt1 = iGraph.GetSegmentOtherNode(idxArrow0, pnt0);
      oRemoved.Add(objArrow0);

      Point pnt = iGraph.getNodePoint(pnt1);
      Vector v0 = objArrow0.GetVector(pnt);
      bool b0 = false;
      bool b1 = false;
      foreach (var idxArrow1 in iGraph.GetAllSegmentsByPointNode(pnt1))
      {
        if (idxArrow1 == idxArrow0) continue;

        var obj = iGraph.getSegment(idxArrow1);

        // doesn't check the intersections of horizontal remainigs
        if (obj.IsHorizontal)
        {
          oRemoved.Add(obj);
          continue;
        }
        else if (obj.IsVertical)
        {
          if (obj.Length < 5)
          {
            oRemoved.Add(obj);
            continue;
          }
        }

        Vector v1 = obj.GetVector(pnt);
        double angle = Vector.AngleBetween(v0, v1);

        if (angle > 51 || angle < -51
          || (obj.Length < _minWingSz && obj.Length > _minWingSz + 15))
          return false;

        // Example: wings at -30 and 25 degrees set both flags, and a wing at 1 degree sets
        // neither.
        if (angle < -_maxAngleHatchingDif) b0 = true;
        if (angle > _maxAngleHatchingDif) b1 = true;

        oRemoved.Add(obj);
      }

      if (!b0 || !b1) return false;

      var lstGood = _horizontal.FindAll(x => x.IsPointOnSegments(pnt));
      foreach (var seg in lstGood)
      {
        var objCut = new SegmentOperation(seg);
        CheckForIntersection3(seg, oRemoved, objCut);

        objCut.SetCut();
        if (objCut.Status == eOperations.Cut)
        {
          oCut.Add(objCut);
        }
        else if (objCut.Status == eOperations.Delete)
        {
          oRemoved.Add(seg);
        }
      }

      return true;
    }

    /// <summary>
    /// Arrowhead at iStartNode, which needs at least three vertices. Wings are segments up to 25
    /// long within 15 degrees of the leader but more than 2 degrees off it, split by the sign of
    /// the angle. Example: 10 degrees is up and -8 is down, while 1 and 20 are ignored. With wings
    /// on one side only, each wing's far node may connect nothing but segments of 3 or less or
    /// segments leading back to iStartNode. With wings on both sides, segments joining a lower
    /// wing's far node to an upper wing's far node are taken too, closing the head.
    /// </summary>
    private bool CheckNotePattern4(int iStartSeg, int iStartNode, IncidenceGraph3 iGraph, List<DraftSegment> oRemoved)
    {
      if (iGraph.GetNbVerticesInNode(iStartNode) < 3) return false;

      DraftSegment objStart = iGraph.getSegment(iStartSeg);
      Point pStart = iGraph.getNodePoint(iStartNode);
      Vector vStart = objStart.GetVector(pStart);

      // The local _maxWingAngle hides the class constant of the same name and value.
      const double _maxWingAngle = 15.0;
      const double _maxWingSize = 25.0;

      List<int> lstUp = new List<int>(3);
      List<int> lstDown = new List<int>(3);
      foreach (var idx in iGraph.GetAllSegmentsByPointNode(iStartNode))
      {
        if (idx == iStartSeg) continue;

        DraftSegment objWing = iGraph.getSegment(idx);
        if (objWing.Length > _maxWingSize) continue;

        Vector vTmp = objWing.GetVector(pStart);
        double angle = Vector.AngleBetween(vStart, vTmp);

        if (angle > _maxWingAngle || angle < -15) continue;
        if (angle <= _maxAngleHatchingDif && angle >= -_maxAngleHatchingDif) continue;

        if (angle < 0) { lstDown.Add(idx); }
        if (angle > 0) { lstUp.Add(idx); }
      }

      if (lstDown.Count == 0 && lstUp.Count == 0) return false;

      if (lstDown.Count == 0 || lstUp.Count == 0)
      {
        var tmp = lstDown;
        if (tmp.Count == 0) tmp = lstUp;

        foreach (int idx in tmp)
        {
          int node = iGraph.GetSegmentOtherNode(idx, iStartNode);

          foreach (int idx0 in iGraph.GetAllSegmentsByPointNode(node))
          {
            if (idx == idx0) continue;
            if (iGraph.getSegment(idx0).Length <= 3) continue;
            if (iGraph.GetSegmentOtherNode(idx0, node) == iStartNode) continue;

            return false;
          }
        }
      }

      oRemoved.Add(objStart);
      oRemoved.AddRange(lstDown.Select(x => iGraph.getSegment(x)));
      oRemoved.AddRange(lstUp.Select(x => iGraph.getSegment(x)));

      if (lstDown.Count > 0 && lstUp.Count > 0)
      {
        List<int> arrowUpNodes = lstUp.Select(x => iGraph.GetSegmentOtherNode(x, iStartNode)).ToList();

        foreach (var idx0 in lstDown)
        {
          int node0 = iGraph.GetSegmentOtherNode(idx0, iStartNode);

          var lstTmp = iGraph.GetAllSegmentsByPointNode(node0);
          lstTmp = lstTmp.FindAll(x => arrowUpNodes.Contains(iGraph.GetSegmentOtherNode(x, node0)));

          oRemoved.AddRange(lstTmp.Select(x => iGraph.getSegment(x)));
        }
      }

      return true;
    }

    /// <summary>
    /// For many texts: each graph segment is tried as an arrowed shelf first, then as an underline.
    /// Trims are applied after the scan, and then Clear deletes the queued ids.
    /// </summary>
    private void RemoveNotes1(List<DraftText> iText, IncidenceGraph3 iGraph)
    {
      List<DraftSegment> removed = new List<DraftSegment>();
      List<SegmentOperation> lstCut = new List<SegmentOperation>();

      for (int i = 0; i < iGraph.getNbSegments(); i++)
      {
        // Check for arrow
        if (CheckNotePattern3(i, iGraph, removed, lstCut))
        {
          _removed.AddRange(removed.Select(x => x.Id));
          continue;
        }

        if (CheckNotePattern1(iText, i, iGraph, removed))
        {
          _removed.AddRange(removed.Select(x => x.Id));
          continue;
        }
      }

      foreach (var op in lstCut)
      {
        op.CutSegment();
      }

      Clear();
    }

    /// <summary>
    /// For few texts: patterns 2 and 3 are both tried on each segment and share one output list.
    /// Pattern 3 clears the list first, so pattern 2's result is queued before that happens.
    /// </summary>
    private void RemoveNotes2(IncidenceGraph3 iGraph)
    {
      List<DraftSegment> removed = new List<DraftSegment>();
      List<SegmentOperation> lstCut = new List<SegmentOperation>();

      for (int i = 0; i < iGraph.getNbSegments(); i++)
      {
        // Check for arrow
        if (CheckNotePattern2(i, iGraph, removed))
        {
          _removed.AddRange(removed.Select(x => x.Id));
        }

        if (CheckNotePattern3(i, iGraph, removed, lstCut))
        {
          _removed.AddRange(removed.Select(x => x.Id));
          continue;
        }

      }

      foreach (var op in lstCut)
      {
        op.CutSegment();
      }

      Clear();
    }

    public void RemoveNotes(List<DraftText> iText)
    {
      IncidenceGraph3 g = new IncidenceGraph3();
      g.AddSegments(_segments);
      g.createGraph();

      // More than 20 texts selects the underline-based pass.
      if (iText.Count > 20) RemoveNotes1(iText, g);
      else RemoveNotes2(g);
    }

  }
}
