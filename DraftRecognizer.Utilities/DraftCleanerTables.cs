/*
 * Detects tables, meaning rectangles of long horizontals and verticals whose inside splits into at
 * least _minNbCells cells, and deletes everything inside each one when no outside segment crosses
 * its frame. _horizontal and _vertical are refiltered and sorted by position here. LineBox holds
 * indices into them, so the lists must not change while a search runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace DraftRecognizer.Utilities
{
  public partial class DraftCleaner
  {
    private const double _maxAngletableDif = 2;
    private const double _maxOverlapDif = 0.03;
    /// <summary>
    /// Shortest horizontal counted as a table line.
    /// </summary>
    private const double _minTableLength = 50;

    private const int _minTableLines = 4;
    private const int _minNbCells = 12;
    /// <summary>
    /// Least gap between parallel table lines; also the length floor used by other passes.
    /// </summary>
    private const double _minCellSize = 10;

    /// <summary>
    /// Each top line not already inside a found table is tried as a frame. The frame needs a left
    /// vertical starting within 2 units of the top line's left end, a bottom line starting within 2
    /// units of that vertical's lower end, and a right vertical joining both right ends. Verticals
    /// are read with P0 at the top, and each horizontal's left end is chosen by X. A frame counts
    /// when FindSubCells finds enough cells.
    /// </summary>
    public void RemoveTables(double iArea)
    {
      _horizontal = _segments.FindAll(x => x.IsHorizontal && x.Length >= _minTableLength);
      if (_horizontal.Count < _minTableLines) return;
      _vertical = _segments.FindAll(x => x.IsVertical && x.Length >= _maxWingSz);
      if (_vertical.Count < _minTableLines) return;

      _horizontal.Sort((x, y) => x.P0.Y.CompareTo(y.P0.Y));
      _vertical.Sort((x, y) => x.P0.X.CompareTo(y.P0.X));

      List<double> posY = _horizontal.Select(x => x.P0.Y).ToList();
      List<double> posX = _vertical.Select(x => x.P0.X).ToList();

      List<BoundingBox> tables = new List<BoundingBox>();
      for (int i0 = 0; i0 < _horizontal.Count - 1; i0++)
      {
        var line0 = _horizontal[i0];
        if (tables.FindIndex(z => !z.IsOuter(line0)) >= 0) continue;

        Point pnt0 = line0.P0.X < line0.P1.X ? line0.P0 : line0.P1;
        Point pnt1 = line0.P0.X < line0.P1.X ? line0.P1 : line0.P0;

        // Only verticals whose X lies within one unit of the top line's span are candidates.
        int index0 = FindBoundIdx(posX, pnt0.X, 1.0, true);
        int index1 = FindBoundIdx(posX, pnt1.X, 1.0, false);
        for (int i1 = index0; i1 < index1; i1++)
        {
          DraftSegment line1 = _vertical[i1];
          if ((pnt0 - line1.P0).LengthSquared > 4) continue;

          int index2 = FindBoundIdx(posY, line1.P1.Y, 1.0, false);
          for (int i2 = index2; i2 > i0; i2--)
          {
            var line2 = _horizontal[i2];
            Point pnt2 = line2.P0.X < line2.P1.X ? line2.P0 : line2.P1;
            Point pnt3 = line2.P0.X < line2.P1.X ? line2.P1 : line2.P0;
            if ((pnt2 - line1.P1).LengthSquared > 4) continue;

            if (!CheckLineDistance(line0, line2)) continue;

            for (int i3 = index1; i3 > i1; i3--)
            {
              var line3 = _vertical[i3];
              if (!CheckLineDistance(line1, line3)) continue;
              if ((pnt3 - line3.P1).LengthSquared > 4) continue;
              if ((pnt1 - line3.P0).LengthSquared > 4) continue;

              if (FindSubCells(new LineBox(i0, i1, i2, i3, true)))
              {
                tables.Add(new BoundingBox(line0, line1, line2, line3, iArea));
                // Skips past the found table: i1 jumps to the right side, and i2 = i0 together
                // with break ends the inner loops.
                i1 = i3;
                i2 = i0;
                break;
              }
            }
          }
        }
      }

      // _removed holds list indices here. A table whose frame is crossed by an outer segment is
      // left whole, and removal runs from the highest index so earlier indices stay valid.
      foreach (var box in tables)
      {
        _removed.Clear();
        int i = 0;
        for (; i < _segments.Count; i++)
        {
          if (!box.IsOuter(_segments[i]))
            _removed.Add(i);
          else if (box.CheckOuterSegmentIntersection(_segments[i]))
            break;
        }

        if (i >= _segments.Count)
        {
          for (int j = _removed.Count - 1; j >= 0; j--)
            _segments.RemoveAt(_removed[j]);
        }
      }
    }

    /// <summary>
    /// Four indices: Line0 and Line2 into _horizontal, Line1 and Line3 into _vertical. Vertical
    /// true means the box is split by horizontal lines, and its children get the other direction.
    /// </summary>
    private class LineBox
    {
      public readonly int Line0;
      public readonly int Line1;
      public readonly int Line2;
      public readonly int Line3;
      public bool Vertical;

      public LineBox(int iLine0, int iLine1, int iLine2, int iLine3, bool isVertical)
      {
        this.Line0 = iLine0;
        this.Line1 = iLine1;
        this.Line2 = iLine2;
        this.Line3 = iLine3;
        this.Vertical = isVertical;
      }
    }

    /// <summary>
    /// Splits boxes breadth-first; a split into n boxes adds n-1 cells, and a box too thin to split
    /// subtracts one. The whole frame is retried in the other direction when it does not split.
    /// Example: three inner lines split the frame into 4 boxes, giving 4 cells; splitting each of
    /// those into 3 adds 2 apiece, giving 12 in all.
    /// </summary>
    private bool FindSubCells(LineBox iBox)
    {
      List<LineBox> lstBoxes = new List<LineBox>(2 * _minNbCells);
      lstBoxes.Add(iBox);

      int nbBoxCells = 1;
      for (int idx = 0; idx < lstBoxes.Count && nbBoxCells < _minNbCells; idx++)
      {
        int tmp = SplitCell(idx, lstBoxes);

        if (idx == 0 && tmp == 0)
        {
          lstBoxes[idx].Vertical = !lstBoxes[idx].Vertical;
          tmp = SplitCell(idx, lstBoxes);
        }

        if (tmp > 0)
          nbBoxCells += tmp - 1;
        else nbBoxCells += tmp;
      }

      return nbBoxCells >= _minNbCells;
    }

    /// <summary>
    /// Inner lines must lie more than _minCellSize past the last accepted line and cross both
    /// sides; the last strip is added only when it is wide enough. Returns the number of new boxes,
    /// or -1 for a box too thin to split.
    /// </summary>
    private int SplitCell(int iBoxIdx, List<LineBox> ioCells)
    {
      int oldCount = ioCells.Count;

      LineBox lb = ioCells[iBoxIdx];

      var line0 = _horizontal[lb.Line0];
      var line1 = _vertical[lb.Line1];
      var line2 = _horizontal[lb.Line2];
      var line3 = _vertical[lb.Line3];

      if (!lb.Vertical)
      {
        if (!CheckLineDistance(line0, line2)) return -1;

        int j1 = lb.Line1;
        for (int j = lb.Line1 + 1; j < lb.Line3; j++)
        {
          if (!CheckLineDistance(_vertical[j], _vertical[j1])) continue;
          if (!IsIntersectedVH(_vertical[j], line0, 0)) continue;
          if (!IsIntersectedVH(_vertical[j], line2, 0)) continue;

          ioCells.Add(new LineBox(lb.Line0, j1, lb.Line2, j, true));
          j1 = j;
        }

        if (j1 != lb.Line1 && CheckLineDistance(_vertical[j1], line3))
          ioCells.Add(new LineBox(lb.Line0, j1, lb.Line2, lb.Line3, true));
      }
      else
      {
        if (!CheckLineDistance(line1, line3)) return -1;

        int i0 = lb.Line0;
        for (int i = lb.Line0 + 1; i < lb.Line2; i++)
        {
          if (!CheckLineDistance(_horizontal[i], _horizontal[i0])) continue;
          if (!IsIntersectedVH(line1, _horizontal[i], 0)) continue;
          if (!IsIntersectedVH(line3, _horizontal[i], 0)) continue;

          ioCells.Add(new LineBox(i0, lb.Line1, i, lb.Line3, false));
          i0 = i;
        }

        if (i0 != lb.Line0 && CheckLineDistance(_horizontal[i0], line2))
          ioCells.Add(new LineBox(i0, lb.Line1, lb.Line2, lb.Line3, false));
      }

      return ioCells.Count - oldCount;
    }

    /// <summary>
    /// A binary search followed by a walk. The lower bound is the first index whose value is at
    /// least iValue - iEps, and the upper bound is the last index whose value is at most iValue +
    /// iEps. Example: list 0,10,20,30 with eps 1 gives 1 as the lower bound for 10 and 2 as the
    /// upper bound for 20.
    /// </summary>
    private static int FindBoundIdx(List<double> iList, double iValue, double iEps, bool iLower)
    {
      int i = iList.BinarySearch(iValue);
      if (i < 0) i = ~i;
      // A value past the end gives the last index.
      if (i >= iList.Count) return iList.Count - 1;

      if (iLower)
      {
        for (; i >= 0 && iList[i] >= iValue - iEps; i--) ;
        i++;
      }
      else
      {
        for (; i < iList.Count && iList[i] <= iValue + iEps; i++) ;
        i--;
      }
      return i;
    }

    /// <summary>
    /// True when the lines are strictly more than _minCellSize apart, measured along Y when the
    /// first segment is horizontal and along X otherwise.
    /// </summary>
    private static bool CheckLineDistance(DraftSegment iSeg0, DraftSegment iSeg1)
    {
      if (iSeg0.IsHorizontal) return Math.Abs(iSeg0.P0.Y - iSeg1.P0.Y) > _minCellSize;
      else return Math.Abs(iSeg0.P0.X - iSeg1.P0.X) > _minCellSize;
    }
  }
}
