/*
 * Holds the constructor, the shared Clear that applies queued deletions, and RemoveDimensions,
 * which erases dimension crossings marked by short 45-degree ticks. RemoveDimensions sweeps
 * direction pairs in 3-degree steps and builds a SegmentOperation for each long segment taking
 * part in a crossing. Each operation then decides from its recorded points whether its segment is
 * kept, trimmed or deleted. SegmentOperation is also used by the arrow and note passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace DraftRecognizer.Utilities
{
  public partial class DraftCleaner
  {
    private const double _minWingSz = 5;
    private const double _maxWingSz = 25;
    /// <summary>
    /// Degrees; also used as the angle tolerance when collecting ticks to delete in
    /// RemoveDimensions.
    /// </summary>
    private const double _maxWingAngle = 15;

    /// <summary>
    /// Tick segments removed in the latest RemoveDimensions step.
    /// </summary>
    private List<DraftSegment> _removedDiagonal;

    /// <summary>
    /// Keeps a reference to ioSegments rather than a copy, so every pass edits the caller's list;
    /// no cleaning happens until a Remove method runs.
    /// </summary>
    public DraftCleaner(List<DraftSegment> ioSegments, Size iSize)
    {
      _segments = ioSegments;
      _horizontal = _segments.FindAll(x => x.IsHorizontal);
      _vertical = _segments.FindAll(x => x.IsVertical);
      _removedHorizontal = new List<DraftSegment>();
      _removedVertical = new List<DraftSegment>();
      _removedDiagonal = new List<DraftSegment>();
      _removed = new List<int>();
      _sz = iSize;
    }

    /// <summary>
    /// Applies the queued ids and rebuilds the orientation lists by angle bands: up to 2 or from
    /// 178 for horizontal, and 88..92 for vertical. Example: a segment at 179 degrees counts as
    /// horizontal, and one at 93 counts as neither.
    /// </summary>
    private void Clear()
    {
      List<int> toRemove = _removed.Distinct().ToList();
      toRemove.Sort();
      _segments.RemoveAll(x => toRemove.Contains(x.Id));
      _removed.Clear();

      _horizontal = _segments.FindAll(x => x.Angle <= 2 || x.Angle >= 178);
      _vertical = _segments.FindAll(x => x.Angle <= 92 && x.Angle >= 88);
      _removedHorizontal.Clear();
      _removedVertical.Clear();
    }

    /// <summary>
    /// For each segment of iSegsV that crosses iSegH, records the crossing on both segments'
    /// operations. A crossing counts as a dimension mark when some tick in iSegsD has its midpoint
    /// within one unit of the crossing point. It is then recorded as a point to remove and saved in
    /// oPnt; otherwise it is recorded as a point to keep. Operations are looked up by id, so a
    /// segment crossed by several others shares one operation.
    /// </summary>
    private void FindDimensionPatterns(DraftSegment iSegH, List<DraftSegment> iSegsV, List<DraftSegment> iSegsD, List<SegmentOperation> oResult, List<Point> oPnt)
    {
      double k = 0, kOther = 0;
      SegmentOperation objCur = null;

      foreach (var segV in iSegsV)
      {
        if (iSegH.IsIntersected(segV))
        {
          if (DraftSegment.IntersectSegments(iSegH, segV, out k, out kOther))
          {
            if (objCur == null)
            {
              objCur = new SegmentOperation(iSegH);
              oResult.Add(objCur);
            }

            var objOtherH = oResult.Find(x => x.Id == segV.Id);
            if (objOtherH == null)
            {
              objOtherH = new SegmentOperation(segV);
              oResult.Add(objOtherH);
            }

            var pntIntersect = iSegH.GetPointOnRay(k);
            if (iSegsD.Find(x => (x.P0 + (x.P1 - x.P0) / 2 - pntIntersect).LengthSquared <= 1) != null)
            {
              objCur.AddIntersectionPoint(k, true);
              objOtherH.AddIntersectionPoint(kOther, true);
              oPnt.Add(pntIntersect);
            }
            else
            {
              objCur.AddIntersectionPoint(k, false);
              objOtherH.AddIntersectionPoint(kOther, false);
            }
          }
        }
      }
    }

    /// <summary>
    /// Picks short segments, under 20 long, lying at 45 degrees either way from iAngle within
    /// iTolerance. Near 45 degrees the second direction wraps around the 0..180 range, so both ends
    /// of the range are accepted. Example with tolerance 2: iAngle 0 selects angles near 45 or 135;
    /// iAngle 45 selects angles near 90, at most 2, or at least 178; iAngle 60 selects angles near
    /// 105 or 15.
    /// </summary>
    private List<DraftSegment> SelectDiagonal(double iAngle, double iTolerance)
    {
      if (iAngle < 45 - iTolerance)
        return _segments.FindAll(x => (Math.Abs(iAngle + 45 - x.Angle) <= iTolerance || Math.Abs(iAngle + 135 - x.Angle) <= iTolerance) && x.Length < 20);
      if (iAngle < 45 + iTolerance)
        return _segments.FindAll(x => (
          Math.Abs(iAngle + 45 - x.Angle) <= iTolerance ||
          x.Angle <= iAngle - 45 + iTolerance ||
          x.Angle >= iAngle + 135 - iTolerance) && x.Length < 20);

      return _segments.FindAll(x => (Math.Abs(iAngle + 45 - x.Angle) <= iTolerance || Math.Abs(iAngle - 45 - x.Angle) <= iTolerance) && x.Length < 20);
    }

    /// <summary>
    /// Tries each direction deg = 0, 3, ..., 87 together with its perpendicular deg + 90, using
    /// _removedHorizontal and _removedVertical as scratch buckets. A step goes on only when both
    /// buckets hold long segments and ticks are present. Segments are removed from _segments within
    /// the step, so later steps no longer see them; Clear at the end rebuilds the lists.
    /// </summary>
    public void RemoveDimensions()
    {
      List<DraftSegment> lstSmallGoodHorizontals = null;
      List<DraftSegment> lstGoodHorizontals = null;
      List<DraftSegment> lstSmallGoodVerticals = null;
      List<DraftSegment> lstBigGoodVerticals = null;

      List<DraftSegment> removed = null;

      List<DraftSegment> diagonal;

      List<Point> lstDiagonalPnt = new List<Point>();

      List<SegmentOperation> cutSegments = new List<SegmentOperation>();

      for (double deg = 0; deg < 90; deg += 3)
      {
        if (deg == 0) _removedHorizontal = _segments.FindAll(x => 178 <= x.Angle || x.Angle <= 2);
        else _removedHorizontal = _segments.FindAll(x => Math.Abs(deg - x.Angle) <= _maxAngleHatchingDif);
        _removedVertical = _segments.FindAll(x => Math.Abs(deg + 90 - x.Angle) <= _maxAngleHatchingDif);
        removed = SelectDiagonal(deg, _maxAngleHatchingDif);

        lstSmallGoodHorizontals = _removedHorizontal.FindAll(x => x.Length < _minCellSize);
        lstGoodHorizontals = _removedHorizontal.FindAll(x => x.Length >= _minCellSize);
        lstSmallGoodVerticals = _removedVertical.FindAll(x => x.Length < _minCellSize);
        lstBigGoodVerticals = _removedVertical.FindAll(x => x.Length >= _minCellSize);

        if (lstGoodHorizontals.Count == 0 || lstBigGoodVerticals.Count == 0 || removed.Count == 0) continue;

        cutSegments.Clear();
        lstDiagonalPnt.Clear();
        foreach (var segH in lstGoodHorizontals)
        {
          FindDimensionPatterns(segH, lstBigGoodVerticals, removed, cutSegments, lstDiagonalPnt);
        }

        // Segments crossed without a tick mark are left alone.
        cutSegments.RemoveAll(x => x.CheckNone());
        if (cutSegments.Count == 0) continue;

        foreach (var op in cutSegments)
        {
          // Short segments of the other direction become points to keep, so a trim stops where
          // other drawing content meets the segment. Example at deg 30: an operation at 118
          // degrees is within 45 of 120, so it gets the short 30-degree segments.
          if (Math.Abs(op.Angle - (deg + 90)) < 45) op.AddIntersectionPoints(lstSmallGoodHorizontals);
          else op.AddIntersectionPoints(lstSmallGoodVerticals);
        }

        foreach (var op in cutSegments)
        {
          if (op.Status == eOperations.Undefined) op.SetCut();
        }

        _removed.Clear();

        foreach (var op in cutSegments)
        {
          if (op.Status == eOperations.Cut) op.CutSegment();
          else if (op.Status == eOperations.Delete) _removed.Add(op.Id);
        }

        if (_removed.Count > 0)
        {
          // Ticks are gathered again with a 15-degree tolerance. A tick goes when its midpoint is
          // within squared distance _minCellSize of a recorded crossing, about 3.2 units.
          diagonal = SelectDiagonal(deg, _maxWingAngle);

          _removedDiagonal = diagonal.FindAll(x => lstDiagonalPnt.Min(y => (y - x.GetPointOnRay(0.5)).LengthSquared) < _minCellSize);
          _removed.AddRange(_removedDiagonal.Select(x => x.Id));
          _removed = _removed.Distinct().ToList();

          _segments.RemoveAll(x => _removed.Contains(x.Id));
        }
      }

      Clear();
    }

    /// <summary>
    /// Records parameters along one segment, 0 at P0 and 1 at P1, in two lists: points to remove
    /// and points to keep. SetCut turns them into Status, and CutSegment applies a trim. Status
    /// starts as Undefined, the enum's default value.
    /// </summary>
    private class SegmentOperation
    {
      public eOperations Status;

      private List<double> _lstGood;
      private List<double> _lstBad;
      private DraftSegment _seg;

      public int Id { get { return _seg.Id; } }

      public double Angle { get { return _seg.Angle; } }

      public SegmentOperation(DraftSegment iSeg)
      {
        _seg = iSeg;
        _lstGood = new List<double>();
        _lstBad = new List<double>();
      }

      /// <summary>
      /// Lists are made here only for Undefined; AddIntersectionPoint creates them on demand
      /// otherwise.
      /// </summary>
      public SegmentOperation(DraftSegment iSeg, eOperations iOperation)
      {
        _seg = iSeg;
        if (iOperation == eOperations.Undefined)
        {
          _lstGood = new List<double>();
          _lstBad = new List<double>();
        }
      }

      public void AddIntersectionPoint(double iK, bool isGood)
      {
        if (isGood)
        {
          if (_lstGood == null)
            _lstGood = new List<double>();

          _lstGood.Add(iK);
        }
        else
        {
          if (_lstBad == null)
            _lstBad = new List<double>();

          _lstBad.Add(iK);
        }
      }

      /// <summary>
      /// Ignores points farther than the thickness from the segment's line and converts the rest to
      /// a parameter by projecting onto Dir.
      /// </summary>
      public void AddIntersectionPoint(Point iPoint, bool isGood)
      {
        if (Math.Abs(_seg.Perp * (iPoint - _seg.P0)) > _seg.Thickness)
          return;

        double k = _seg.Dir * (iPoint - _seg.P0) / _seg.Length;

        AddIntersectionPoint(k, isGood);
      }

      public void AddIntersectionPoints(List<DraftSegment> iSegs)
      {
        AddIntersectionPoints(iSegs, false);
      }

      /// <summary>
      /// Does nothing once Status is decided. Each crossing segment adds its parameter on this
      /// segment to the chosen list.
      /// </summary>
      public void AddIntersectionPoints(List<DraftSegment> iSegs, bool isGood)
      {
        if (Status != eOperations.Undefined)
          return;

        double k = 0, kOther = 0;
        List<double> lstPnt = isGood ? _lstGood : _lstBad;
        foreach (var seg in iSegs)
        {
          if (_seg.IsIntersected(seg))
          {
            if (DraftSegment.IntersectSegments(_seg, seg, out k, out kOther))
            {
              lstPnt.Add(k);
            }
          }
        }
      }

      /// <summary>
      /// Marks and reports an operation that has no points to remove.
      /// </summary>
      public bool CheckNone()
      {
        if (Status == eOperations.Undefined && _lstGood.Count == 0)
        {
          Status = eOperations.None;
          return true;
        }

        return false;
      }

      /// <summary>
      /// Decides the outcome from the recorded points. With no points to remove the segment stays,
      /// and with nothing to keep it is deleted. Keep points within thickness/length of a removal
      /// point are dropped. If removal points lie before every keep point, the segment is trimmed
      /// to start at the first keep point; if they lie after every keep point, it is trimmed to end
      /// at the last. Example: length 100, thickness 1, remove {0}, keep {0.3, 0.8}: r0 is 0.3 and
      /// r1 stays 1, so 70 units remain and Status is Cut. With remove {0.5} instead, the range is
      /// 0..1 and nothing changes.
      /// </summary>
      public void SetCut()
      {
        if (_lstGood == null || _lstGood.Count == 0)
        {
          Status = eOperations.None;
          return;
        }

        if (_lstBad == null || _lstBad.Count == 0)
        {
          Status = eOperations.Delete;
          return;
        }

        _lstGood.Sort();
        _lstBad.Sort();

        double tolerance = _seg.Thickness / _seg.Length;
        foreach (var goodVal in _lstGood)
        {
          _lstBad.RemoveAll(x => Math.Abs(x - goodVal) <= tolerance);
        }

        if (_lstBad.Count == 0)
        {
          Status = eOperations.Delete;
          return;
        }

        double r0 = _lstGood[0] < _lstBad[0] ? _lstBad[0] : 0;
        double r1 = _lstGood[_lstGood.Count - 1] > _lstBad[_lstBad.Count - 1] ? _lstBad[_lstBad.Count - 1] : 1;

        if (r1 - r0 == 1)
        {
          Status = eOperations.None;
          return;
        }

        // A remainder no longer than the thickness is deleted instead.
        if ((r1 - r0) * _seg.Length <= _seg.Thickness)
        {
          Status = eOperations.Delete;
          return;
        }

        Status = eOperations.Cut;
        _lstGood.Clear();
        _lstGood.Add(r0);
        _lstGood.Add(r1);
      }

      /// <summary>
      /// Returns true only for Delete, leaving the removal to the caller. Cut moves both endpoints
      /// in place to the kept range and keeps the thickness.
      /// </summary>
      public bool CutSegment()
      {
        if (Status == eOperations.Delete) return true;
        if (Status != eOperations.Cut || _lstGood == null || _lstGood.Count != 2) return false;

        _seg.Initialize(
          _seg.P0 + (_lstGood[0] * (_seg.P1-_seg.P0)),
          _seg.P0 + (_lstGood[1] * (_seg.P1 - _seg.P0)),
          _seg.Thickness);

        return false;
      }
    }

    private enum eOperations
    {
      Undefined,
      Delete,
      Cut,
      None
    }
  }
}
