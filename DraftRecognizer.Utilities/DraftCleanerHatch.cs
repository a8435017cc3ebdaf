/*
 * Finds hatching among diagonal segments and deletes it. Collinear pieces are merged into
 * DraftLine objects, the lines are grouped into bundles of nearby parallels, and each bundle is
 * reduced to evenly spaced runs of similar length. The original pieces of the surviving lines are
 * queued and removed by Clear. RemoveHatching is the entry point; the static helpers pass lists
 * along GroupByDistance, CheckOverlapping, SplitByLongSegments and RemoveTooLong, in that order.
 * _horizontal holds the merged lines as working storage until Clear rebuilds it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace DraftRecognizer.Utilities
{
  public partial class DraftCleaner
  {
    #region Hatching

    /// <summary>
    /// Degrees; also the angle band for the dimension and note passes.
    /// </summary>
    private const double _maxAngleHatchingDif = 2;
    private const double _maxHatchingDistance = 30;
    private const double _minHatchLength = 5;
    /// <summary>
    /// Used for spacing clusters, end trimming and the length bound.
    /// </summary>
    private const double _deviationMultiplier = 1.5;
    /// <summary>
    /// Smallest number of hatch lines in a bundle or in an evenly spaced run.
    /// </summary>
    private const int _minNbHatches = 6;

    /// <summary>
    /// Sorts by angle, builds a tree of collinear near segments, and makes one DraftLine per root;
    /// refers[i] names the root of segment i, so each piece joins its root's line.
    /// </summary>
    private static void BuildLines(List<DraftSegment> iSegments, out List<DraftSegmentGroup> oResults)
    {
      iSegments.Sort(new DraftSegmentComparerAngle(0));

      List<int> refers = null;
      DraftSegment.BuildTree(iSegments,
        DraftSegment.ColinearNearSegments,
        DraftSegment.FirstSearchIndexLines,
        2,
        0,
        out refers);

      List<int> roots = null;
      DraftSegment.GetRoots(iSegments, refers, out roots);

      oResults = new List<DraftSegmentGroup>();
      for (int i = 0; i < roots.Count; i++)
        oResults.Add(new DraftLine());

      for (int i = 0; i < iSegments.Count; i++)
      {
        var iRoot = roots.IndexOf(refers[i]);
        oResults[iRoot].AddSegment(iSegments[i]);
      }
    }

    /// <summary>
    /// Same scheme with the parallel-near test and a reach of _maxHatchingDistance, giving a plain
    /// list of lines per bundle.
    /// </summary>
    private static void GroupLines(List<DraftSegment> iSegments, out List<List<DraftSegment>> oResults)
    {
      iSegments.Sort(new DraftSegmentComparerAngle(0));

      List<int> refers = null;
      DraftSegment.BuildTree(iSegments,
        DraftSegment.ParallelNearSegments,
        DraftSegment.FirstSearchIndexLines,
        2,
        _maxHatchingDistance,
        out refers);

      List<int> roots = null;
      DraftSegment.GetRoots(iSegments, refers, out roots);

      oResults = new List<List<DraftSegment>>(roots.Count);
      for (int i = 0; i < roots.Count; i++)
        oResults.Add(new List<DraftSegment>());

      for (int i = 0; i < iSegments.Count; i++)
      {
        var iRoot = roots.IndexOf(refers[i]);
        oResults[iRoot].Add(iSegments[i]);
      }
    }

    /// <summary>
    /// Greedily chains segments spaced about iDistance apart along iPerp. From a start segment it
    /// scans forward: a ratio to iDistance below 0.8 is skipped, a ratio above 1.2 stops the chain,
    /// and otherwise it looks ahead for the ratio closest to 1. Example with iDistance 10 and
    /// offsets 5, 8.5, 9.8, 12.5: 5 is skipped, 8.5 qualifies, 9.8 is closer to 1 and 12.5 is not,
    /// so 9.8 joins. Chains of _minNbHatches or more are saved, and their members are taken out of
    /// later searches.
    /// </summary>
    private static void GroupByDistance(List<DraftSegment> iSegments,
      Vector iPerp, double iDistance, List<List<DraftSegment>> oGroups)
    {
      List<DraftSegment> lstGroup = new List<DraftSegment>(iSegments.Count);
      List<DraftSegment> lstOthers = new List<DraftSegment>(iSegments.Count);
      lstOthers.AddRange(iSegments);

      for (int idx = 0; idx < lstOthers.Count - 1; idx++)
      {
        lstGroup.Clear();
        lstGroup.Add(lstOthers[idx]);

        for (int idxNext = idx + 1; idxNext < lstOthers.Count; idxNext++)
        {
          double val0 = iPerp * (lstGroup[lstGroup.Count - 1].P0 - lstOthers[idxNext].P0);
          double val1 = val0 / iDistance;
          if (val1 < 0.8) continue;
          // Relies on the list being sorted by offset, so later segments only lie farther away.
          if (!(val1 <= 1.2)) break;

          int i = idxNext + 1;
          double val2;
          for (; i < lstOthers.Count; i++)
          {
            var tmp = iPerp * (lstGroup[lstGroup.Count - 1].P0 - lstOthers[i].P0);
            val2 = tmp / iDistance;

            if (Math.Abs(1 - val1) < Math.Abs(1 - val2))
            {
              i--;
              break;
            }

            val1 = val2;
          }

          if (i < lstOthers.Count)
          {
            lstGroup.Add(lstOthers[i]);
            idxNext = i;
          }
          else
          {
            // Every later segment fit better, so the last one is the best fit.
            idxNext = i - 1;
            lstGroup.Add(lstOthers[idxNext]);
          }
        }

        if (lstGroup.Count >= _minNbHatches)
        {
          oGroups.Add(new List<DraftSegment>(lstGroup.Count));
          oGroups[oGroups.Count - 1].AddRange(lstGroup);
          lstOthers.RemoveAll(x => lstGroup.Contains(x));
          // The group began at idx, so the next segment has moved into idx.
          idx--;
        }
      }
    }

    /// <summary>
    /// Estimates the hatch spacing and collects evenly spaced groups. Consecutive offsets along the
    /// averaged Perp are sorted and clustered: a value stays in the current cluster while it is
    /// below 1.5 times the cluster's minimum, and each cluster gives its midpoint. Example: offsets
    /// 4, 4.1, 4.2 and 8.3 give spacings 4.1 and 8.3. Each spacing and each sum of two different
    /// spacings, 12.4 here, is then tried.
    /// </summary>
    private static List<List<DraftSegment>> GroupByDistance(List<DraftSegment> iSegments)
    {
      List<List<DraftSegment>> result = new List<List<DraftSegment>>();

      // Fewer than two segments give no spacing.
      if (iSegments.Count < 2) return result;

      Vector perp = iSegments[0].Perp;
      for (int idx = 1; idx < iSegments.Count; idx++)
        perp += iSegments[idx].Perp;
      perp /= iSegments.Count;

      List<double> lstVals = new List<double>(iSegments.Count - 1);
      for (int idx = 1; idx < iSegments.Count; idx++)
      {
        lstVals.Add(perp * (iSegments[idx - 1].P0 - iSegments[idx].P0));
      }

      lstVals.Sort();
      List<double> lstDist = new List<double>(iSegments.Count - 1);
      double min = lstVals[0];
      double max = lstVals[0];
      for (int idx = 1; idx < lstVals.Count; idx++)
      {
        double curVal = lstVals[idx];
        if (curVal < _deviationMultiplier * min) max = curVal;
        else
        {
          lstDist.Add((min + max) / 2);
          min = lstVals[idx];
          max = lstVals[idx];
        }
      }
      lstDist.Add((min + max) / 2);

      for (int idx0 = 0; idx0 < lstDist.Count; idx0++)
      {
        for (int idx1 = idx0; idx1 < lstDist.Count; idx1++)
        {
          if(idx0 == idx1) GroupByDistance(iSegments, perp, lstDist[idx0], result);
          else GroupByDistance(iSegments, perp, lstDist[idx0]+ lstDist[idx1], result);
        }
      }

      return result;
    }

    /// <summary>
    /// Splits each group where two neighbours fail CheckOverlapForParallelSegments with factor
    /// 0.25, and drops pieces of two or fewer lines.
    /// </summary>
    private static List<List<DraftSegment>> CheckOverlapping(List<List<DraftSegment>> iGroups)
    {
      List<List<DraftSegment>> result = new List<List<DraftSegment>>();

      foreach (var group in iGroups)
      {
        List<DraftSegment> subGroup = new List<DraftSegment>();
        result.Add(subGroup);

        for (int i = 0; i < group.Count; i++)
        {
          subGroup.Add(group[i]);

          if (i < group.Count - 1 && !DraftSegment.CheckOverlapForParallelSegments(group[i], group[i + 1], 0.25))
          {
            subGroup = new List<DraftSegment>();
            result.Add(subGroup);
            continue;
          }
        }
      }

      result.RemoveAll(x => x.Count <= 2);

      return result;
    }

    /// <summary>
    /// Cuts out runs of overlong lines. idx0 and idx1 skip ramps of rising length from each end;
    /// when fewer than three lines lie between them, the group is kept whole. Otherwise the
    /// threshold is twice the average length between them. A run of two or more lines above it
    /// closes off the lines before it as a group, is discarded, and scanning restarts on the rest;
    /// a single long line stays. Example: lengths 20,20,20,90,90,20,20 give threshold 80, so the
    /// three leading lines become a group and the last two are later dropped as too few.
    /// </summary>
    private static List<List<DraftSegment>> SplitByLongSegments(List<List<DraftSegment>> iGroups)
    {
      List<List<DraftSegment>> result = new List<List<DraftSegment>>();

      foreach (var group in iGroups)
      {
        int idx0 = 0;
        for (; idx0 < group.Count - 1 && group[idx0].Length < group[idx0 + 1].Length; idx0++) ;
        int idx1 = group.Count - 1;
        for (; idx1 > 0 && group[idx1].Length < group[idx1 - 1].Length; idx1--) ;

        if (idx1 - idx0 < 2)
        {
          result.Add(group);
          continue;
        }

        double avg = 0;
        for (int i = idx0; i <= idx1; i++) avg += group[i].Length;
        avg /= idx1 - idx0 + 1;
        avg *= 2;

        int start = -1;
        int finish = -1;
        for (int idx2 = 0; idx2 < group.Count; idx2++)
        {
          if (group[idx2].Length > avg)
          {
            if (start == -1) start = idx2;
            finish = idx2;
            continue;
          }

          if (group[idx2].Length > avg || start < 0) continue;

          if (finish - start > 0)
          {
            if (start > 0) result.Add(group.GetRange(0, start));
            group.RemoveRange(0, finish + 1);
            // The rest of the group has moved to the front, so the scan starts over.
            idx2 = -1;
          }

          start = -1;
          finish = -1;
          continue;
        }

        if (finish - start > 0) group.RemoveRange(start, finish - start + 1);

        result.Add(group);
      }

      result.RemoveAll(x => x.Count <= 2);

      return result;
    }

    /// <summary>
    /// Drops lengths above the mean plus 1.5 standard deviations from CalcAvg, whose own bound
    /// output is replaced. Example: mean 12 and deviation 4 give a bound of 18.
    /// </summary>
    private static void RemoveTooLong(List<DraftSegment> ioSegments)
    {
      double bound;
      double avg, stdDev;
      DraftTrapezium.CalcAvg(ioSegments.Select(x => x.Length).ToList(), out avg, out stdDev, out bound);

      bound = avg + _deviationMultiplier * stdDev;
      ioSegments.RemoveAll(x => x.Length > bound);
    }

    /// <summary>
    /// Same bound, but a DraftLine is measured by the mean length of its pieces; removal runs
    /// backward so lstVal stays aligned with the list.
    /// </summary>
    private static void RemoveTooLong2(List<DraftSegment> ioSegments)
    {
      if (ioSegments.Count <= 2) return;

      List<double> lstVal = new List<double>(ioSegments.Count);
      foreach (var obj in ioSegments)
      {
        DraftLine l = obj as DraftLine;
        if (l != null)
        {
          lstVal.Add(l.SubSegments.Sum(x => x.Length) / l.Count);
        }
        else
        {
          lstVal.Add(obj.Length);
        }
      }

      double avg;
      double stdDev;
      double bound;
      DraftTrapezium.CalcAvg(lstVal, out avg, out stdDev, out bound);

      bound = avg + _deviationMultiplier * stdDev;
      for (int i = ioSegments.Count - 1; i >= 0; i--)
      {
        if (lstVal[i] > bound) ioSegments.RemoveAt(i);
      }
    }

    /// <summary>
    /// Orders lines by offset from the first line and merges lines whose offsets differ by no more
    /// than the thickness into one DraftLine. The result is reduced to evenly spaced, overlapping
    /// runs without overlong lines, and the surviving lines are written back into ioSegments in
    /// place.
    /// </summary>
    private static void FilterSubSegmentsByLength(List<DraftSegment> ioSegments)
    {
      DraftSegment baseSeg = ioSegments[0];
      ioSegments.Sort((x, y) => baseSeg.CalcDistanceOY(y.P0).CompareTo(baseSeg.CalcDistanceOY(x.P0)));

      for (int i = ioSegments.Count - 1; i >= 1; i--)
      {
        if (Math.Abs(ioSegments[i].CalcDistanceOY(ioSegments[i - 1].P0)) > ioSegments[i].Thickness) continue;

        var line0 = ioSegments[i] as DraftLine;
        var line1 = ioSegments[i - 1] as DraftLine;
        if (line0 != null && line1 != null)
        {
          line1.SubSegments.AddRange(line0.SubSegments);
          line1.BuildMainSegment();
          ioSegments.RemoveAt(i);
          // Removal shifts the next line into position i; stepping i up lets the loop compare the
          // merged line with it.
          if (i < ioSegments.Count) i++;
        }
      }

      ioSegments.Sort((x, y) => baseSeg.CalcDistanceOY(y.P0).CompareTo(baseSeg.CalcDistanceOY(x.P0)));

      var tmp = GroupByDistance(ioSegments);
      tmp = CheckOverlapping(tmp);
      tmp = SplitByLongSegments(tmp);

      foreach (var list in tmp)
      {
        double avg = list.Sum(x => x.Length) / list.Count;
        // Lines longer than 1.5 times the run's average are trimmed off both ends.
        while (list[0].Length > _deviationMultiplier * avg)
          list.RemoveAt(0);
        while (list[list.Count - 1].Length > _deviationMultiplier * avg)
          list.RemoveAt(list.Count - 1);

        RemoveTooLong(list);
      }

      ioSegments.Clear();
      foreach (var list in tmp)
      {
        ioSegments.AddRange(list);
      }

      ioSegments = ioSegments.Distinct().ToList();
    }

    /// <summary>
    /// Only diagonal segments take part; merged lines under _minHatchLength and bundles under
    /// _minNbHatches lines are dropped. Ids of the original pieces of each surviving line are
    /// queued, so Clear deletes those pieces from _segments.
    /// </summary>
    public void RemoveHatching()
    {
      var diag = _segments.FindAll(x => x.IsDiagonal);

      List<DraftSegmentGroup> lstLines = null;

      BuildLines(diag, out lstLines);

      foreach (DraftLine line in lstLines)
      {
        line.Sort();
        line.BuildMainSegment();
      }

      lstLines.RemoveAll(x => x.Length < _minHatchLength);

      _horizontal.Clear();
      _horizontal.AddRange(lstLines);

      List<List<DraftSegment>> hatchesGrouped = null;

      GroupLines(_horizontal, out hatchesGrouped);
      hatchesGrouped.RemoveAll(x => x.Count < _minNbHatches);

      foreach (var segs in hatchesGrouped)
      {
        FilterSubSegmentsByLength(segs);
        foreach (DraftLine line in segs)
        {
          _removed.AddRange(line.SubSegments.Select(x => x.Id).ToList());
        }
      }

      Clear();
    }

    #endregion

    
  }
}
