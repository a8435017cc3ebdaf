/*
 * Models a band of roughly parallel strokes as one group. Sort orders the strokes across the band
 * by their dominant angle. BuildMainSegment picks the thickest strokes that line up, fits a box
 * and main line to them, drops strokes outside the band, then refits. Weight is the sum of
 * thickness²·length over the members, and Probability is fixed at 0.7. FilterByWeight then removes
 * groups whose weight falls below statistical cut-offs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace DraftRecognizer.Utilities
{
    public class DraftTrapezium : DraftSegmentGroup
    {
        const double _maxWeightDif = 1.1;
        const double _priority = 0.7;
        const double _deviationMultiplier = 2;

        public DraftTrapezium()
        {
        }

        public new virtual void Sort()
        {
            _angle = DraftSegment.GetDominantAngle(_segments, 0, _segments.Count);
            DraftSegmentComparerInBlock com = new DraftSegmentComparerInBlock(_angle);
            _segments.Sort(com);
        }

        /// <summary>
        /// Both endpoints must sit across the band between 0 and _width, with 0.01 of slack on each
        /// side.
        /// </summary>
        private bool IsContain(DraftSegment iSeg)
        {
            var projShift = Perp * (iSeg.P0 - _baseOBB);
            var projShift2 = Perp * (iSeg.P1 - _baseOBB);
            return projShift <= _width + 0.01 && projShift >= -0.01 && projShift2 <= _width + 0.01 && projShift2 >= -0.01;
        }

        /// <summary>
        /// Fits the box to the extremes of iSegments, measured from iBase.P0 along and across the
        /// axis. The main line runs the full extent at the weight-averaged offset of the P0 points.
        /// Thickness comes from the last listed segment, colour from the first member, and Weight
        /// from every member of _segments.
        /// </summary>
        void BuildMainSegment(double iLinearTolerance, List<DraftSegment> iSegments, DraftSegment iBase)
        {
            var shift = iSegments.Min(x => Math.Min((x.P0 - iBase.P0) * _dir, (x.P1 - iBase.P0) * _dir));
            var shiftMax = iSegments.Max(x => Math.Max((x.P0 - iBase.P0) * _dir, (x.P1 - iBase.P0) * _dir));
            var shiftPerp = iSegments.Min(x => Math.Min((x.P0 - iBase.P0) * _perp, (x.P1 - iBase.P0) * _perp));
            var shiftPerpMax = iSegments.Max(x => Math.Max((x.P0 - iBase.P0) * _perp, (x.P1 - iBase.P0) * _perp));
            _baseOBB = iBase.P0 + shift * _dir + shiftPerp * _perp;
            ResetBoundingBox();
            _width = shiftPerpMax - shiftPerp;

            // For example, weights 4 and 1 at offsets 0 and 5 place the line at offset 1.
            var perp = iSegments.Sum(x => CalcWeight(x) * ((x.P0 - _baseOBB) * _perp));
            var len = iSegments.Sum(x => CalcWeight(x));
            perp /= len;

            var p1 = _baseOBB + perp * _perp;
            var p2 = p1 + (shiftMax - shift) * _dir;
            Initialize(p1, p2, iSegments[iSegments.Count - 1].Thickness);
            SetColor(_segments[0].Color);
            SetExpandedBoundingBox(1.3);
            Weight = 0;
            foreach (var item in _segments)
            {
                Weight += CalcWeight(item);
            }
            Probability = _priority;
        }

        public virtual void BuildMainSegment(double iLinearTolerance)
        {
            // The axis is rebuilt from Angle so that GetPerp offsets and box fitting share one
            // frame.
            var angle = Angle * Math.PI / 180;
            _dir = new Vector(Math.Cos(angle), Math.Sin(angle));
            _perp = new Vector(-_dir.Y, _dir.X);

            var lstThickness = _segments.GroupBy(x => x.Thickness).Select(y => y.First()).Select(z => z.Thickness).ToList();
            lstThickness.Sort();
            List<DraftSegment> lstRes = new List<DraftSegment>();
            bool isClean = true;
            double cleanPerp = 0;
            // Thickness classes are taken thickest first, and the first stroke sets the reference
            // offset. Whole classes are added until one holds a stroke further than
            // iLinearTolerance from that reference; that class is included, and then the loop
            // stops.
            for (int i = lstThickness.Count - 1; i >= 0; i--)
            {
                bool needBreak = false;
                var local = _segments.FindAll(x => x.Thickness == lstThickness[i]);
                foreach (var item in local)
                {
                    if (isClean)
                    {
                        isClean = false;
                        cleanPerp = GetPerp(item.P0, Angle);
                        continue;
                    }
                    if (Math.Abs(GetPerp(item.P0, Angle) - cleanPerp) > iLinearTolerance)
                    {
                        needBreak = true;
                        break;
                    }
                }
                lstRes.AddRange(local);
                if (needBreak)
                {
                    break;
                }
            }
            if (lstRes.Count > 1)
            {
                // First fit to the selected strokes, then drop members outside that band and refit
                // to the rest, using this line as the base.
                BuildMainSegment(iLinearTolerance, lstRes, lstRes[0]);
                _segments.RemoveAll(x => !(IsContain(x)));
                BuildMainSegment(iLinearTolerance, _segments, this);
            }
        }

        /// <summary>
        /// Uses the population deviation (divides by n), and bound is the maximum minus two
        /// deviations. For example, {1, 3} gives average 2, deviation 1 and bound 1. Fewer than two
        /// values leave all three outputs at 0.
        /// </summary>
        public static void CalcAvg(List<double> iValues, out double oAvarage, out double oStdDev, out double oBound)
        {
            oAvarage = 0;
            oStdDev = 0;
            oBound = 0;
            if (iValues.Count <= 1)
            {
                return;
            }
            double variance = 0;
            foreach (var item in iValues)
            {
                oAvarage += item;
            }
            oAvarage /= iValues.Count;
            foreach (var item in iValues)
            {
                variance += (item - oAvarage) * (item - oAvarage);
            }
            variance /= iValues.Count;

            oStdDev = Math.Sqrt(variance);
            oBound = iValues.Max() - _deviationMultiplier * oStdDev;
        }

        public static void FilterByWeight(List<DraftSegmentGroup> ioGroups)
        {
            if (ioGroups.Count <= 1)
            {
                return;
            }
            // The cut-off is the smallest of three values: the mean weight, the max-minus-2σ
            // weight bound, and the weight just after the first jump between sorted neighbours
            // that reaches the jumps' own bound. It never goes below 100.
            ioGroups.Sort((x, y) => x.Weight.CompareTo(y.Weight));
            var wghts = ioGroups.Select(x => x.Weight).ToList();
            double avg, stdDev, bound;
            CalcAvg(wghts, out avg, out stdDev, out bound);
            double[] bounds = new double[3] { avg, bound, avg };
            if (ioGroups.Count > 2)
            {
                var difArr = new List<double>(ioGroups.Count - 1);

                for (int i = 1; i < ioGroups.Count; i++)
                {
                    difArr.Add(ioGroups[i].Weight - ioGroups[i - 1].Weight);
                }
                CalcAvg(difArr, out avg, out stdDev, out bound);

                for (int i = 0; i < difArr.Count; i++)
                {
                    if (difArr[i] >= bound)
                    {
                        // If the first jump already qualifies and the lightest weight also reaches
                        // the jump bound, the lightest weight itself becomes the gap value.
                        if (i == 0 && ioGroups[0].Weight >= bound)
                        {
                            bounds[2] = ioGroups[0].Weight;
                            break;
                        }
                        bounds[2] = ioGroups[i + 1].Weight;
                        break;
                    }
                }
            }
            double needBound = Math.Max(100, bounds.Min());
            ioGroups.RemoveAll(x => x.Weight < needBound);
        }

        /// <summary>
        /// Thickness counts squared, so a thickness of 2 over length 10 weighs 40.
        /// </summary>
        static double CalcWeight(DraftSegment iSeg)
        {
            return iSeg.Thickness * iSeg.Thickness * iSeg.Length;
        }
    }
}
