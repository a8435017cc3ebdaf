/*
 * Represents one straight stroke of a drawing. It keeps the endpoints with P0 at the smaller Y,
 * plus a cached unit direction, its left normal and a signed angle, all derived together by
 * Initialize. Pairwise tests measure alignment, overlap and intersection by projecting onto the
 * direction or the normal, or by comparing the line offsets from GetPerp and GetShift. Tests with
 * the CheckSegments signature and the FirstSearchIndex functions plug into BuildTree, which groups
 * matching segments with a rank-based union-find over a list already sorted to suit the chosen
 * start function; GetRoots then flattens that forest. CanGlue or CanDashGlue picks which ends
 * meet, and GlueSegments then moves endpoints to merge the pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows;

namespace DraftRecognizer.Utilities
{
    public class DraftSegment           // Сегмент чертежа
    {
        /// <summary>
        /// Reference axis for _angle; a direction pointing toward larger X measures 0 from it.
        /// </summary>
        private static Vector _axisX = new Vector(1, 0);

        private int _id = 0;
        public int Id { get { return _id; } }

        protected Point _p0;            // Нижняя точка
        public Point P0 { get { return _p0; } }

        protected Point _p1;            // Верхняя точка
        public Point P1 { get { return _p1; } }

        protected Vector _dir;      // Нормализованное направление отрезка
        protected Vector _perp;      // Перпендикуляр к _dir
        private double _length;     // Длина сегмента
        /// <summary>
        /// A negative cached length marks it stale after GlueSegments moves endpoints, and the next
        /// read recomputes it from the current P1 - P0.
        /// </summary>
        public double Length
        {
            get
            {
                if (_length < 0)
                    _length = (P1 - P0).Length;
                return _length;
            }
        }
        protected double _angle;                   // Угол сегмента в градусах со знаком
        public double Angle { get { return _angle; } }
        public Vector Dir { get { return _dir; } }
        public Vector Perp { get { return _perp; } }

        private double _thickness;             // Ширина линии отрезка
        public double Thickness { get { return _thickness; } }

        private Color _color;               // Цвет линии отрезка
        public Color Color { get { return _color; } }

        /// <summary>
        /// Bands in degrees over the 0 to 180 angle range: horizontal within 2 of 0 or 180,
        /// vertical from 88 to 92, diagonal from 29 to 51 or from 119 to 141; a segment at 0.5
        /// counts as horizontal and one at 45 as diagonal.
        /// </summary>
        public bool IsHorizontal { get { return _angle <= 2.0 || _angle >= (180.0 - 2.0); } }
        public bool IsVertical { get { return _angle <= (90.0 + 2.0) && (_angle >= 90.0 - 2.0); } }
        public bool IsDiagonal { get { return _angle <= (40.0 + 11.0) && (_angle >= 40.0 - 11.0) || _angle <= (130.0 + 11.0) && (_angle >= 130.0 - 11.0); } }

        /// <summary>
        /// Start function for BuildTree: given the sorted list and an index, it returns the first
        /// earlier index worth comparing, so all indices below it are skipped.
        /// </summary>
        public delegate int StartSegment(List<DraftSegment> iSegments, int iIdx, double iAngleTolerance, double iLinearTolerance);
        /// <summary>
        /// Pair test for BuildTree; a true result puts both segments in one group. The static
        /// predicates below that take two segments and two tolerances fit this signature.
        /// </summary>
        public delegate bool CheckSegments(DraftSegment iSeg1, DraftSegment iSeg2, double iAngleTolerance, double iLinearTolerance);

        /// <summary>
        /// A single segment counts as one; the property is virtual so a derived type can report
        /// another count.
        /// </summary>
        public virtual int Count { get { return 1; } }

        /// <summary>
        /// Because the counter is ThreadStatic, each thread numbers its segments from zero, and Ids
        /// are unique only among segments created on the same thread.
        /// </summary>
        [ThreadStatic] protected static int _idCounter = 0;

        /// <summary>
        /// Assigns only the Id; points, direction, angle, thickness and color keep their default
        /// values until Initialize is called.
        /// </summary>
        public DraftSegment()
        {
            _id = _idCounter++;
        }

        /// <summary>
        /// Gives a black line of thickness 1.
        /// </summary>
        public DraftSegment(Point iP0, Point iP1)
        {
            _id = _idCounter++;
            _color = Colors.Black;
            Initialize(iP0, iP1, 1.0);
        }

        public DraftSegment(Point iP0, Point iP1, double iThickness, Color iColor)
        {
            _id = _idCounter++;
            _color = iColor;
            Initialize(iP0, iP1, iThickness);
        }

        /// <summary>
        /// Recomputes every derived field from two raw endpoints. Color is left untouched, so
        /// rotation and the Inside glue case keep it.
        /// </summary>
        public void Initialize(Point iP0, Point iP1, double iThickness)
        {
            _thickness = iThickness;
            // P0 is stored as the end with the smaller Y, and input order is kept on ties, so the
            // direction never points toward smaller Y.
            if (iP0.Y <= iP1.Y)
            {
                _p0 = iP0;
                _p1 = iP1;
            }
            else
            {
                _p1 = iP0;
                _p0 = iP1;
            }
            
            _dir = _p1 - _p0;
            _length = _dir.Length;
            // A zero-length segment gets direction (1, 0) instead of dividing by zero, which gives
            // it angle 0 and normal (0, 1).
            if (_length > 0)
                _dir /= _length;
            else
                _dir = new Vector(1, 0);
            // The normal is the direction turned by +90 degrees, so direction (1, 0) gives (0, 1).
            _perp = new Vector(-_dir.Y, _dir.X);
            // Because the direction's Y is never negative here, AngleBetween yields a value from 0
            // to 180: 45 for direction (0.707, 0.707), and 180 for a horizontal segment whose P0
            // lies at the larger X.
            _angle = Vector.AngleBetween(_axisX, _dir);
        }

        public void SetColor(Color iColor)
        {
            _color = iColor;
        }

        /// <summary>
        /// Maps each endpoint (x, y) to (y, iShift - x) and rebuilds through Initialize, which may
        /// swap the ends; with iShift 100 the point (10, 20) becomes (20, 90).
        /// </summary>
        public void RotateСounterСlockwise(double iShift)
        {
            Initialize(new Point(_p0.Y, iShift - _p0.X), new Point(_p1.Y, iShift - _p1.X), this.Thickness);
        }

        /// <summary>
        /// Maps each endpoint (x, y) to (iShift - y, x), the inverse of RotateСounterСlockwise with
        /// the same shift; with iShift 100 the point (10, 20) becomes (80, 10).
        /// </summary>
        public void RotateСlockwise(double iShift)
        {
            Initialize(new Point(iShift - _p0.Y, _p0.X), new Point(iShift - _p1.Y, _p1.X), this.Thickness);
        }

        /// <summary>
        /// Steps iK times the current P0 to P1 distance along the stored direction: 0 gives P0, 1
        /// gives P1, 0.5 the midpoint, and values outside 0 to 1 extend past the ends.
        /// </summary>
        internal Point GetPointOnRay(double iK)
        {
            Vector vec = _p1 - _p0;
            return _p0 + iK * vec.Length * _dir;
        }

        /// <summary>
        /// Returns the unit direction leading away from whichever endpoint is nearer to iStart: Dir
        /// when P0 is nearer, and -Dir when P1 is nearer or both are equally far.
        /// </summary>
        internal Vector GetVector(Point iStart)
        {
            if ((iStart - _p0).LengthSquared < (iStart - _p1).LengthSquared)
                return _dir;
            else
                return -_dir;
        }

        /// <summary>
        /// Folds the difference of two undirected line angles into 0 to 90; for example 5 and 175
        /// differ by 170, which folds to 10.
        /// </summary>
        private static double CalcAngleDif(double iAngle0, double iAngle1)
        {
            double _angle_dif = Math.Abs(iAngle0 - iAngle1);
            if (_angle_dif > 90.0)
                _angle_dif = 180.0 - _angle_dif;
            return _angle_dif;
        }

        /// <summary>
        /// Dot product of the point with the unit normal of a line at iAngle, that is, the signed
        /// distance from the origin of the line at that angle through the point. Two points with
        /// equal values lie on one such line; angle 0 and point (3, 4) give 4.
        /// </summary>
        internal static double GetPerp(Point iPoint, double iAngle)
        {
            double _a = (iAngle + 90.0) * Math.PI / 180.0;
            Vector _nP = new Vector(Math.Cos(_a), Math.Sin(_a));
            Vector _p = new Vector(iPoint.X, iPoint.Y);

            return _nP * _p;
        }
        
        /// <summary>
        /// Position of the point along a line at iAngle, as its dot product with that unit
        /// direction; angle 0 and point (3, 4) give 3.
        /// </summary>
        internal static double GetShift(Point iPoint, double iAngle)
        {
            double _a = iAngle * Math.PI / 180.0;
            Vector _nP = new Vector(Math.Cos(_a), Math.Sin(_a));
            Vector _p = new Vector(iPoint.X, iPoint.Y);

            return _nP * _p;
        }

        /// <summary>
        /// Component of iVector along the normal rebuilt from Angle; the local _dir hides the field
        /// and equals Perp up to rounding.
        /// </summary>
        internal double GetOrthProjection(Vector iVector)
        {
            double _a = (Angle + 90.0) * Math.PI / 180.0;
            Vector _dir = new Vector(Math.Cos(_a), Math.Sin(_a));

            return _dir * iVector;
        }

        /// <summary>
        /// Signed offset of the point from the supporting line, measured along Perp; it is positive
        /// on the side the normal points to.
        /// </summary>
        public double CalcDistanceOY(Point iPnt)    // Расстояние до отрезка
        {
            return (iPnt - _p0)*_perp;
        }

        /// <summary>
        /// Position of the point's foot along the line: 0 at P0, Length at P1, and negative before
        /// P0.
        /// </summary>
        public double CalcDistanceOX(Point iPnt)    // Расстояние до концов отрезка
        {
            return (iPnt - _p0)*_dir;
        }

        // Максимальная или минимальная проекция точек на направление отрезка (или на перпендикуляр к нему)
        internal double Projection(Point[] iPnts, bool isMax, bool isOrth = false)
        {
            // Measurements are taken from P0. The array must hold at least one point, because its
            // first element seeds the result and an empty array throws.
            Vector _dir = isOrth ? _perp : this._dir;
            double _dist = (iPnts[0] - _p0) * _dir;

            foreach (var _pnt in iPnts)
            {
                if (isMax)
                    _dist = Math.Max(_dist, (_pnt - _p0) * _dir);
                else
                    _dist = Math.Min(_dist, (_pnt - _p0) * _dir);
            }

            return _dist;
        }

        // Проверка совмещения отрезков для штриха
        internal eGluePoints CanDashGlue(DraftSegment iObj, double iTolerance, out double minDist)
        {
            // Only segments of equal thickness and color qualify, and iObj's P0 must lie within
            // iTolerance of this line. The result names which end of this segment (first half)
            // meets which end of iObj (second half). minDist gets the gap along Dir, or -1 on an
            // early rejection.
            eGluePoints _res = eGluePoints.None;
            minDist = -1.0;

            if(Thickness != iObj.Thickness || Color != iObj.Color)
                return _res;

            // The cross product of the offset with the unit direction is the signed perpendicular
            // distance of iObj's P0 from this line; iObj's P1 is not tested.
            double _offs = Vector.CrossProduct(iObj._p0 - _p0, _dir);
            if (_offs < -iTolerance || _offs > iTolerance)
                return _res;

            minDist = (iObj._p0 - _p0) * _dir;
            _res = eGluePoints.p0p0;
            // _sgn records on which side of P0 the first candidate lies. Every later distance is
            // multiplied by it, so all gaps are measured toward iObj, and a gap that turns
            // negative means the segments overlap.
            int _sgn = 1;
            if(minDist < 0)
            {
                _sgn = -1;
                minDist = -minDist;
            }

            // With this segment from (0,0) to (0,10) and iObj from (0,12) to (0,20), p0p0 gives
            // 12, p0p1 20, p1p0 2 and p1p1 10, so the result is p1p0 with minDist 2.
            double _dist = (iObj._p1 - _p0) * _dir;
            if (_sgn * _dist < minDist)
            {
                minDist = _sgn * _dist;
                _res = eGluePoints.p0p1;
            }

            _dist = (iObj._p0 - _p1) * _dir;
            if (_sgn * _dist < minDist)
            {
                minDist = _sgn * _dist;
                _res = eGluePoints.p1p0;
            }

            _dist = (iObj._p1 - _p1) * _dir;
            if (_sgn * _dist < minDist)
            {
                minDist = _sgn * _dist;
                _res = eGluePoints.p1p1;
            }

            // Overlap along the line returns None while minDist keeps its negative value; iObj
            // from (0,5) to (0,15) reaches -5 at p1p0.
            if (minDist < 0)
                return eGluePoints.None;

            return _res;
        }

        internal eGluePoints CanGlue(DraftSegment iObj, double angleTolerance, double linearTolerance)
        {
            // Needs equal thickness and color, angles equal within angleTolerance modulo 180, and
            // the same line offset within linearTolerance; then it classifies how the two extents
            // along the line relate.
            eGluePoints _res = eGluePoints.None;

            if (Thickness != iObj.Thickness || Color != iObj.Color)
                return _res;

            // Angles lie from 0 to 180, so a difference near 180 also counts as aligned: 1 and 179
            // differ by 178, which passes with a tolerance of 2.
            double _angleDif = Math.Abs(_angle - iObj._angle);
            // Проверка по углу
            if (_angleDif > angleTolerance && (_angleDif < 180.0 - angleTolerance))
                return _res;

            // Выбрать какой базовый - длинный или короткий
            double _base = Length > iObj.Length ? _angle : iObj._angle;

            // The offset test compares only the two P0 points, measured on the normal of the
            // longer segment's angle.
            if (Math.Abs(DraftSegment.GetPerp(_p0, _base) - DraftSegment.GetPerp(iObj._p0, _base)) > linearTolerance)
                return _res;

            // Row 0 holds this segment's end positions along the base direction and row 1 holds
            // iObj's. _idx tracks which endpoint (0 for P0, 1 for P1) sits in each column once the
            // loop below puts the smaller position first.
            double[,] _dp = new double[2, 2] { { GetShift(_p0, _base), GetShift(_p1, _base) }, 
                                               { GetShift(iObj._p0, _base), GetShift(iObj._p1, _base) } };
            int[,] _idx = new int[2, 2] { { 0, 1 }, 
                                          { 0, 1 } };

            // Упорядочиваем концы: левый конец первым
            for (int _i = 0; _i < 2; _i++)
            {
                if (_dp[_i, 0] > _dp[_i, 1])   // Разворачиваем
                {
                    double _tmp = _dp[_i, 0];
                    _dp[_i, 0] = _dp[_i, 1];
                    _dp[_i, 1] = _tmp;
                    int _part = _idx[_i, 0];
                    _idx[_i, 0] = _idx[_i, 1];
                    _idx[_i, 1] = _part;
                }
            }

            // Простая проверка
            if (_dp[0, 1] + linearTolerance < _dp[1, 0] || _dp[1, 1] + linearTolerance < _dp[0, 0])
                return _res;
  
            // Вложенность
            if (_dp[0, 0] >= _dp[1, 0] && _dp[0, 1] <= _dp[1, 1])
                return eGluePoints.Inside;    // Объект в объекте

            // Вложенность
            if (_dp[1, 0] >= _dp[0, 0] && _dp[1, 1] <= _dp[0, 1])
                return eGluePoints.Outside;

            // Here the extents overlap without nesting, or lie within linearTolerance of touching.
            // If iObj starts at or after this segment's start, this segment's far end meets iObj's
            // near end; otherwise its near end meets iObj's far end. Example at base angle 0: this
            // from (0,0) to (10,0) and iObj from (12,0) to (20,0) with tolerance 3 give rows
            // {0,10} and {12,20} and answer {1,0}, which is p1p0.
            int[] _answer = new int[2] { _idx[0, 1], _idx[1, 0] };
            if (_dp[1, 0] < _dp[0, 0])
            {
                _answer[0] = _idx[0, 0];
                _answer[1] = _idx[1, 1];
            }

            // The first index names this segment's end and the second names iObj's. Earlier,
            // Inside was returned when this segment lies within iObj, and Outside when iObj lies
            // within this one.
            if (_answer[0] == 0 && _answer[1] == 0)
                _res = eGluePoints.p0p0;
            else if (_answer[0] == 0 && _answer[1] == 1)
                _res = eGluePoints.p0p1;
            else if (_answer[0] == 1 && _answer[1] == 0)
                _res = eGluePoints.p1p0;
            else
                _res = eGluePoints.p1p1;

            return _res;
        }

        internal eIntersectPoints CheckSegmentOnSegment(Point iPnt0, Point iPnt1, double expandedSegment, double internalSegment)
        {
            // Both points are projected onto the line as fractions of Length, 0 at P0 and 1 at P1;
            // internalSegment is a fraction marking the end zones.
            double _pntProjOnSeg0 = ((iPnt0 - P0) * _dir) / Length;
            double _pntProjOnSeg1 = ((iPnt1 - P0) * _dir) / Length;

            double _minProjOnSeg = Math.Min(_pntProjOnSeg0, _pntProjOnSeg1);
            double _maxProjOnSeg = Math.Max(_pntProjOnSeg0, _pntProjOnSeg1);

            // With internalSegment 0.2, projections 0.1 and 0.9 give onExternal, 0.85 and 0.95
            // give onPnt1, and 0.05 and 0.1 give onPnt0.
            if (_minProjOnSeg <= 1 - internalSegment && _maxProjOnSeg >= internalSegment)
                return eIntersectPoints.onExternal;

            // Both projections must fall where the two end zones overlap, which happens only when
            // internalSegment exceeds 0.5.
            if (_minProjOnSeg > 1 - internalSegment && _maxProjOnSeg < internalSegment)
                return eIntersectPoints.onInternal;

            if (_minProjOnSeg > 1 - internalSegment)
                return eIntersectPoints.onPnt1;

            if (_maxProjOnSeg < internalSegment)
                return eIntersectPoints.onPnt0;

            // Reached only when every comparison above is false, as with NaN projections.
            return eIntersectPoints.None;
        }

        internal void GlueSegments(DraftSegment iObj, eGluePoints iCase, bool iDashGlue)
        {
            // The end of this segment named first in iCase moves to iObj's far end, the end that
            // is not touching, so the result spans both segments; for example, p0p0 makes iObj's
            // P1 the new P0.
            switch(iCase)
            {
                case eGluePoints.p0p0:
                    _p0 = iObj._p1;
                    break;
                case eGluePoints.p0p1:
                    _p0 = iObj._p0;
                    break;
                case eGluePoints.p1p0:
                    _p1 = iObj._p1;
                    break;
                case eGluePoints.p1p1:
                    _p1 = iObj._p0;
                    break;
                // This segment lay within iObj, so it takes iObj's endpoints.
                case eGluePoints.Inside:
                    Initialize(iObj._p0, iObj._p1, this.Thickness);
                    break;
                // iObj lies within this segment, which already covers it.
                case eGluePoints.Outside:
                    break;
                // Any other case returns before the cached length is reset.
                default:
                    return;
            }
            // Dir, Perp and Angle keep their previous values here; only the length is marked for
            // recomputation.
            _length = -1.0;        // Длина сегмента, вычисляется при необходимости
        }

        internal static bool ComputeBBox(List<DraftSegment> iLstSegments, out double minX, out double maxX,
                                                                          out double minY, out double maxY)
        {
            // An empty list gives all zeros and false; otherwise the extremes are taken over both
            // endpoints of every segment and true is returned.
            if (iLstSegments.Count() == 0)
            {
                minX = maxX = minY = maxY = 0;
                return false;
            }

            // Устанавливаем первую границу
            minX = iLstSegments[0]._p0.X < iLstSegments[0]._p1.X ? iLstSegments[0]._p0.X : iLstSegments[0]._p1.X;
            maxX = iLstSegments[0]._p0.X > iLstSegments[0]._p1.X ? iLstSegments[0]._p0.X : iLstSegments[0]._p1.X;
            minY = iLstSegments[0]._p0.Y < iLstSegments[0]._p1.Y ? iLstSegments[0]._p0.Y : iLstSegments[0]._p1.Y;
            maxY = iLstSegments[0]._p0.Y > iLstSegments[0]._p1.Y ? iLstSegments[0]._p0.Y : iLstSegments[0]._p1.Y;

            for (int _n = 1; _n < iLstSegments.Count(); _n++)
            {
                minX = iLstSegments[_n]._p0.X < minX ? iLstSegments[_n]._p0.X : minX;
                minX = iLstSegments[_n]._p1.X < minX ? iLstSegments[_n]._p1.X : minX;
                maxX = iLstSegments[_n]._p0.X > maxX ? iLstSegments[_n]._p0.X : maxX;
                maxX = iLstSegments[_n]._p1.X > maxX ? iLstSegments[_n]._p1.X : maxX;
                minY = iLstSegments[_n]._p0.Y < minY ? iLstSegments[_n]._p0.Y : minY;
                minY = iLstSegments[_n]._p1.Y < minY ? iLstSegments[_n]._p1.Y : minY;
                maxY = iLstSegments[_n]._p0.Y > maxY ? iLstSegments[_n]._p0.Y : maxY;
                maxY = iLstSegments[_n]._p1.Y > maxY ? iLstSegments[_n]._p1.Y : maxY;
            }
            return true;
        }

        public static double GetDominantAngle(List<DraftSegment> iSegments, int iStart, int iFinish)
        {
            // Angle of the longest segment from iStart up to, but excluding, iFinish. Ties keep
            // the earliest index, and iStart is used even when iFinish is not beyond it.
            double maxLen = iSegments[iStart].Length;
            int maxId = iStart;
            for (int n = iStart + 1; n < iFinish; n++ )
            {
                if (iSegments[n].Length > maxLen)
                {
                    maxLen = iSegments[n].Length;
                    maxId = n;
                }
            }
            return iSegments[maxId].Angle;
        }

        internal static bool IsNotIntersectedHalfCheck(Point iBase, Vector iDir, Point iPnt0, Point iPnt1)
        {
            // Both points lie on the same side of the line through iBase with normal iDir when the
            // product of their signed offsets exceeds 0.005. A point on or very near the line
            // keeps the product small, so the pair is not declared separate. The margin applies to
            // a product, so it scales with squared distance.
            return (iDir * (iPnt0 - iBase)) * (iDir * (iPnt1 - iBase)) > 0.005;
        }

        internal bool IsNotIntersectedHalfCheck(Point iBase, Point iPnt0, Point iPnt1)
        {
            // Uses this segment's own normal as the line direction test.
            return IsNotIntersectedHalfCheck(iBase, _perp, iPnt0, iPnt1);
        }

        internal bool IsIntersected(DraftSegment iSeg)
        {
            // Segments count as intersecting unless one lies wholly on one side of the other's
            // line. Segments on the same line give products near zero, so they count as
            // intersecting even when apart.
            if(IsNotIntersectedHalfCheck(_p0, iSeg._p0, iSeg._p1))
                return false;
            if (iSeg.IsNotIntersectedHalfCheck(iSeg._p0, _p0, _p1))
                return false;
            return true;
        }

        internal bool IsParallel(DraftSegment iSeg)
        {
            // Lines count as parallel when their folded angles differ by less than 2 degrees.
            return DraftSegment.CalcAngleDif(Angle, iSeg.Angle) < 2.0;
        }

        internal bool IsPerpendicular(DraftSegment iSeg)
        {
            // Lines count as perpendicular when their folded angles differ by more than 88
            // degrees.
            return DraftSegment.CalcAngleDif(Angle, iSeg.Angle) > 88.0;
        }

        internal bool IsPointOnSegments(Point iPnt)
        {
            double _offsY = CalcDistanceOY(iPnt);
            double _offsX = CalcDistanceOX(iPnt);

            // Accepts points within Thickness of the line and no more than Thickness beyond either
            // end.
            return Math.Abs(_offsY) <= Thickness && _offsX >= -Thickness && _offsX <= Length + Thickness ? true : false;
        }

        // Определение Х и У пересечения сегментов
        internal static Point IntersectSegments(DraftSegment iSeg0, DraftSegment iSeg1)
        {
            double _oRelLen0, _oRelLen1;
            // For parallel lines the fraction stays 0, so the result is then iSeg0's P0.
            IntersectSegments(iSeg0, iSeg1, out _oRelLen0, out _oRelLen1);

            // _oRelLen0 is a fraction of the length, and Dir is normalised.
            return iSeg0.P0 + _oRelLen0 * iSeg0.Length * iSeg0.Dir;
        }

        // Сквозные координаты
        internal static bool IntersectSegments(DraftSegment iSeg0, DraftSegment iSeg1,
                                          out double oRelLen0, out double oRelLen1)
        {
            // The outputs are fractions of each segment: 0 at its P0, 1 at its P1, and values
            // outside 0 to 1 mean the lines meet beyond that segment.
            return IntersectSegments(
                iSeg1._p0 - iSeg0._p0,
                iSeg0._dir, iSeg0.Length,
                iSeg1._dir, iSeg1.Length,

                out oRelLen0, out oRelLen1);
        }

        public static Point IntersectSegments(Point iP00, Point iP01, Point iP10, Point iP11)
        {
            // Turns the two endpoint pairs into start points and spanning vectors.
            return IntersectSegments(iP00, iP01-iP00, iP10, iP11-iP10);
        }

        internal static Point IntersectSegments(Point iP0, Vector iV0, Point iP1, Vector iV1)
        {
            // Directions are normalised for the solver, and the fraction it returns multiplies the
            // unnormalised iV0 to reach the point; parallel input returns iP0.
            double _l0 = iV0.Length;
            Vector _d0 = iV0;
            _d0.Normalize();
            double _l1 = iV1.Length;
            Vector _d1 = iV1;
            _d1.Normalize();

            double _oRelLen0, _oRelLen1;
            IntersectSegments(iP1 - iP0, _d0, _l0, _d1, _l1, out _oRelLen0, out _oRelLen1);

            return iP0 + _oRelLen0 * iV0;
        }

        internal static bool IntersectSegments(Vector iShift0_1, Vector iDir0, double iLength0, Vector iDir1, double iLength1,
                                          out double oRelLen0, out double oRelLen1)
        {
            // Solves iDir0*s0 - iDir1*s1 = iShift0_1 by Cramer's rule, where s0 and s1 are
            // distances along each direction, then divides by the lengths to get fractions.
            // Example: shift (5, -5), directions (1, 0) and (0, 1), lengths 10 give det -1,
            // numerators -5 and -5, and both fractions 0.5, a meeting point 5 units along the
            // first direction.
            double _det = Vector.Determinant(iDir0, -iDir1);
            if (_det != 0)
            {
                Vector _dest = iShift0_1;
                double _num = Vector.Determinant(_dest, -iDir1);
                oRelLen0 = _num / (_det * iLength0);
                double _num1 = Vector.Determinant(iDir0, _dest);
                oRelLen1 = _num1 / (_det * iLength1);

                return true;
            }

            // Only an exactly zero determinant counts as parallel; nearly parallel lines produce
            // very large fractions.
            oRelLen0 = 0;
            oRelLen1 = 0;
            return false;
        }

        /// <summary>
        /// Classifies iSeg's endpoints against this segment's infinite line. It gives onPnt0 or
        /// onPnt1 when that endpoint lies within iTolerance of the line (P0 is tested first),
        /// onInternal when the ends straddle it, and None when both lie on one side. The extent of
        /// this segment is not considered.
        /// </summary>
        private eIntersectPoints ProjectOnSegment(DraftSegment iSeg, double iTolerance)
        {
            double _prj0 = _perp * (iSeg.P0 - P0);
            if (Math.Abs(_prj0) < iTolerance)
                return eIntersectPoints.onPnt0;

            double _prj1 = _perp * (iSeg.P1 - P0);
            if (Math.Abs(_prj1) < iTolerance)
                return eIntersectPoints.onPnt1;

            return _prj0 * _prj1 > 0 ? eIntersectPoints.None : eIntersectPoints.onInternal;
        }

        internal static bool IntersectSegments(DraftSegment iSeg0, DraftSegment iSeg1, double iTolerance, out eIntersectPoints oKind0, out eIntersectPoints oKind1)
        {
            // oKind0 describes iSeg0 against iSeg1's line, and oKind1 describes the reverse; a
            // None on the first stops early.
            oKind0 = iSeg1.ProjectOnSegment(iSeg0, iTolerance);
            if (oKind0 == eIntersectPoints.None)
            {
                oKind1 = eIntersectPoints.None;
                return false;
            }
            
            oKind1 = iSeg0.ProjectOnSegment(iSeg1, iTolerance);

            // Болезненный случай с совпадением концов
            if ((oKind0 == eIntersectPoints.onPnt0 || oKind0 == eIntersectPoints.onPnt1) && 
                    (oKind1 == eIntersectPoints.onPnt0 || oKind1 == eIntersectPoints.onPnt1))
            {
                // When each segment touches the other's line only by an endpoint, the kinds are
                // rewritten from the first pair of endpoints found within iTolerance. Pairs are
                // checked in the order P0-P0, P0-P1, P1-P0, P1-P1; without such a pair the
                // segments are reported as not intersecting.
                if ((iSeg0.P0 - iSeg1.P0).Length <= iTolerance)
                    oKind1 = eIntersectPoints.onPnt0;
                else if ((iSeg0.P0 - iSeg1.P1).Length <= iTolerance)
                    oKind1 = eIntersectPoints.onPnt1;
                else if ((iSeg0.P1 - iSeg1.P0).Length <= iTolerance)
                    oKind0 = eIntersectPoints.onPnt1;
                else if ((iSeg0.P1 - iSeg1.P1).Length <= iTolerance)
                {
                    oKind0 = eIntersectPoints.onPnt1;
                    oKind1 = eIntersectPoints.onPnt1;
                }
                else
                    return false;
                return true;
            }

            return oKind1 == eIntersectPoints.None ? false : true;
        }

        internal static bool TouchSegmentBBoxes(DraftSegment iSeg0, DraftSegment iSeg1, double iAngleTolerance, double iLinearTolerance)
        {
            // Проверка по Х
            double _minX1 = Math.Min(iSeg1._p0.X, iSeg1._p1.X);
            // The axis-aligned boxes of the two segments, each grown by iLinearTolerance, must
            // overlap on both axes, tested from each side; the signature lets this serve as a
            // BuildTree pair test.
            double _maxX0 = Math.Max(iSeg0._p0.X, iSeg0._p1.X);
            if (_minX1 - iLinearTolerance > _maxX0)
                return false;

            double _maxX1 = Math.Max(iSeg1._p0.X, iSeg1._p1.X);
            double _minX0 = Math.Min(iSeg0._p0.X, iSeg0._p1.X);
            if (_minX0 - iLinearTolerance > _maxX1)
                return false;

            // Проверка по У
            double _minY1 = Math.Min(iSeg1._p0.Y, iSeg1._p1.Y);
            double _maxY0 = Math.Max(iSeg0._p0.Y, iSeg0._p1.Y);
            if (_minY1 - iLinearTolerance > _maxY0)
                return false;

            double _maxY1 = Math.Max(iSeg1._p0.Y, iSeg1._p1.Y);
            double _minY0 = Math.Min(iSeg0._p0.Y, iSeg0._p1.Y);
            if (_minY0 - iLinearTolerance > _maxY1)
                return false;

            return true;
        }


        internal static bool ColinearSegments(DraftSegment iSeg0, DraftSegment iSeg1, double iAngleTolerance, double iLinearTolerance)
        {
            // Толщины и цвета должны совпадать
            if (iSeg0.Thickness != iSeg1.Thickness || iSeg0.Color != iSeg1.Color)
                return false;

            // Проверка по углу
            double _angleDif = Math.Abs(iSeg0._angle - iSeg1._angle);
            // The angle check wraps at 180 as in CanGlue. The offset checks that follow compare
            // the two P0 points on the normals of both angles. Position along the line is not
            // tested, so distant pieces of one line also pass.
            if (_angleDif > iAngleTolerance && (_angleDif < 180.0 - iAngleTolerance))
                return false;

            // проверка по перпендикуляру к первому сегменту
            if (Math.Abs(DraftSegment.GetPerp(iSeg0._p0, iSeg0._angle) - DraftSegment.GetPerp(iSeg1._p0, iSeg0._angle)) > iLinearTolerance)
                return false;

            // проверка по перпендикуляру ко второму сегменту
            if (Math.Abs(DraftSegment.GetPerp(iSeg0._p0, iSeg1._angle) - DraftSegment.GetPerp(iSeg1._p0, iSeg1._angle)) > iLinearTolerance)
                return false;

            return true;
        }

        // Оба сегмента стрелки или оба копии стрелки
        internal static bool TrapezoidSegments(DraftSegment iSeg0, DraftSegment iSeg1, double iAngleTolerance, double iLinearTolerance)
        {
            // Цвета должны совпадать
            if (iSeg0.Color != iSeg1.Color)
                return false;

            // Проверка по углу
            double _angleDif = Math.Abs(iSeg0._angle - iSeg1._angle);
            // Unlike ColinearSegments, thickness is ignored, and the allowed offset between the
            // lines is the shorter segment's length.
            if (_angleDif > iAngleTolerance && (_angleDif < 180.0 - iAngleTolerance))
                return false;

            double _lenTol = Math.Min(iSeg0.Length, iSeg1.Length);
            
            // проверка по перпендикуляру к первому сегменту
            if (Math.Abs(DraftSegment.GetPerp(iSeg0._p0, iSeg0._angle) - DraftSegment.GetPerp(iSeg1._p0, iSeg0._angle)) > _lenTol)
                return false;

            // проверка по перпендикуляру ко второму сегменту
            if (Math.Abs(DraftSegment.GetPerp(iSeg0._p0, iSeg1._angle) - DraftSegment.GetPerp(iSeg1._p0, iSeg1._angle)) > _lenTol)
                return false;

            // Проверка вхождения начал одного сегмента в другой
            double _offs0 = (iSeg1.P0 - iSeg0.P0) * iSeg0._dir / iSeg0.Length;
            // Here iLinearTolerance is a fraction of the reference length: both ends of one
            // segment must project between -tol and 1 + tol of the other. A seg0 of length 10 with
            // seg1's ends at 2 and 8 gives 0.2 and 0.8 and passes.
            double _offs1 = (iSeg1.P1 - iSeg0.P0) * iSeg0._dir / iSeg0.Length;
            if (-iLinearTolerance <= _offs0 && _offs0 <= 1+iLinearTolerance && 
                -iLinearTolerance <= _offs1 && _offs1 <= 1+iLinearTolerance)
                return true;

            // Runs the same test with the roles swapped, so it is enough for either segment to fit
            // within the other.
            _offs0 = (iSeg0.P0 - iSeg1.P0) * iSeg1._dir / iSeg1.Length;
            _offs1 = (iSeg0.P1 - iSeg1.P0) * iSeg1._dir / iSeg1.Length;
            if (-iLinearTolerance <= _offs0 && _offs0 <= 1 + iLinearTolerance &&
                -iLinearTolerance <= _offs1 && _offs1 <= 1 + iLinearTolerance)
                return true;

            return false;
        }

        internal static bool ColinearNearSegments(DraftSegment iSeg0, DraftSegment iSeg1, double iAngleTolerance, double iLinearTolerance)
        {
            // Толщины и цвета должны совпадать
            if (iSeg0.Thickness != iSeg1.Thickness || iSeg0.Color != iSeg1.Color)
                return false;

            // Проверка по углу
            double _angleDif = Math.Abs(iSeg0._angle - iSeg1._angle);
            if (_angleDif > iAngleTolerance && (_angleDif < 180.0 - iAngleTolerance))
                return false;

            // Проверки по OY
            if (Math.Abs(iSeg0.CalcDistanceOY(iSeg1._p0)) > iSeg0.Thickness ||
                Math.Abs(iSeg0.CalcDistanceOY(iSeg1._p1)) > iSeg0.Thickness)
                return false;

            // The lines must coincide within iSeg0's Thickness rather than iLinearTolerance. Along
            // the line, iSeg1 may not end more than iLinearTolerance before iSeg0's P0, and may
            // start up to half the longer length past its P1. Lengths 10 and 6 give 5, so iSeg1
            // starting at 14 passes and at 16 fails.
            double _maxDist = Math.Max(iSeg0.Length, iSeg1.Length) / 2.0;

            // Проверки по DX
            double _dist0 = iSeg0.CalcDistanceOX(iSeg1._p0);
            double _dist1 = iSeg0.CalcDistanceOX(iSeg1._p1);
            if (Math.Max(_dist0, _dist1) < -iLinearTolerance)       // 1-й больше 0
                return false;
            if (Math.Min(_dist0, _dist1) > iSeg0.Length + _maxDist) // 2-й больше конца 1
                return false;

            return true;
        }

        internal static bool CheckOverlapForParallelSegments(DraftSegment iSeg0, DraftSegment iSeg1, double iOverlap)
        {
            // Проверки по DX
            double _sign = iOverlap * Math.Min(iSeg0.Length, iSeg1.Length);
            double _dist0 = iSeg0.CalcDistanceOX(iSeg1._p0);
            double _dist1 = iSeg0.CalcDistanceOX(iSeg1._p1);
            // iSeg1 must reach at least iOverlap times the shorter length past iSeg0's P0, and
            // must start at least that far before its P1. Overlap 0.25 with lengths 10 and 8 gives
            // 2, so iSeg1 spanning 9 to 17 fails because 9 exceeds 10 - 2.
            if (Math.Max(_dist0, _dist1) < _sign) // 1-й больше (length - sign)
                return false;

            if (Math.Min(_dist0, _dist1) > iSeg0.Length - _sign) // 2-й больше конца 1
                return false;
            return true;
        }

        internal static bool ParallelNearSegments(DraftSegment iSeg0, DraftSegment iSeg1, double iAngleTolerance, double iLinearTolerance)
        {
            // Толщины и цвета должны совпадать
            if (iSeg0.Thickness != iSeg1.Thickness || iSeg0.Color != iSeg1.Color)
                return false;

            // Проверка по углу
            double _angleDif = Math.Abs(iSeg0._angle - iSeg1._angle);
            if (_angleDif > iAngleTolerance && (_angleDif < 180.0 - iAngleTolerance))
                return false;

            // Проверки по OY
            if (Math.Abs(iSeg0.CalcDistanceOY(iSeg1._p0)) > iLinearTolerance ||
                Math.Abs(iSeg0.CalcDistanceOY(iSeg1._p1)) > iLinearTolerance)
                return false;

            // Both ends of iSeg1 are already within iLinearTolerance of iSeg0's line; the pair
            // must also overlap by a quarter of the shorter length.
            return CheckOverlapForParallelSegments(iSeg0, iSeg1, 0.25);
        }

        internal static bool ParallelNearSegments2(DraftSegment iSeg0, DraftSegment iSeg1, double iAngleTolerance, double iLinearTolerance)
        {
            // Цвета должны совпадать
            if (iSeg0.Color != iSeg1.Color)
                return false;

            // Проверки по DX
            double _minLen = iLinearTolerance * Math.Min(iSeg0.Length, iSeg1.Length);
            // Only color and end alignment are tested. iLinearTolerance is a fraction of the
            // shorter length; after sorting, iSeg1's nearer end must lie within that distance of
            // iSeg0's P0 and its farther end within it of iSeg0's P1. Tolerance 0.1 with lengths
            // 10 and 9.5 gives 0.95, so projections 0.5 and 9.8 pass.
            double _dist0 = iSeg0.CalcDistanceOX(iSeg1._p0);
            double _dist1 = iSeg0.CalcDistanceOX(iSeg1._p1);

            if (_dist1 < _dist0)
            {
                double _buf = _dist0;
                _dist0 = _dist1;
                _dist1 = _buf;
            }

            if (Math.Abs(_dist0) > _minLen) // макс сдвигов с краю больше порога
                return false;

            if (Math.Abs(iSeg0.Length - _dist1) > _minLen) // макс сдвигов с краю больше порога
                return false;

            return true;
        }

        public static bool EqualSegments(DraftSegment iSeg0, DraftSegment iSeg1, double iLinearTolerance)
        {
            // Толщины и цвета должны совпадать
            if (iSeg0.Thickness != iSeg1.Thickness || iSeg0.Color != iSeg1.Color)
                return false;

            // Проверка порога расстояния начал и концов
            if ((iSeg0._p0 - iSeg1._p0).Length <= iLinearTolerance)
            {
                // Same-order match: P0 with P0 and P1 with P1.
                if ((iSeg0._p1 - iSeg1._p1).Length <= iLinearTolerance)
                    return true;
            }

            // Проверка порога расстояния начал и концов
            if ((iSeg0._p0 - iSeg1._p1).Length <= iLinearTolerance)
            {
                // The swapped match covers ends stored in the other order, as with near-horizontal
                // segments whose Y values almost tie.
                if ((iSeg0._p1 - iSeg1._p0).Length <= iLinearTolerance)
                    return true;
            }

            return false;
         }

        public static void BuildTree(List<DraftSegment> iSegments, CheckSegments iComparer, StartSegment iFirstSearchIndex,
                                     double iAngularTolerance, double iLinearTolerance, out List<int> oParents)
        {
            // Builds a union-find forest in oParents, where each entry holds a parent index and a
            // root points to itself. Each segment is compared only with earlier ones, starting
            // from the index iFirstSearchIndex returns, so the list must already be sorted to suit
            // that function.
            oParents = new List<int>(iSegments.Count);
            List<int> _ranks = new List<int>(iSegments.Count);

            for (int _i = 0; _i < iSegments.Count; _i++)
            {
                oParents.Add(_i);             // Каждый сам себе множество
                _ranks.Add(0);

                // FirstSearchIndexLines needs the list sorted by folded angle and
                // FirstSearchIndexP1Y needs it sorted by P1.Y ascending; FirstSearchIndexId keeps
                // every earlier segment.
                int _firstSearchIdx = iFirstSearchIndex(iSegments, _i, iAngularTolerance, iLinearTolerance);
                for (int _j = _firstSearchIdx; _j < _i; _j++)
                {
                    // Сравниваем сегменты
                    if (iComparer(iSegments[_i], iSegments[_j], iAngularTolerance, iLinearTolerance))
                    {
                        // 1-й шаг - получаем корни
                        int _x;                             // Верхний указатель j элемента
                        // Finds j's root. i's root may differ from i, because earlier matches in
                        // this inner loop can already have merged i.
                        for (_x = oParents[_j]; _x != oParents[_x]; _x = oParents[_x]) ;

                        int _y = oParents[_i];    // Теперь для i-го элемента
                        while (_y != oParents[_y])
                            _y = oParents[_y];

                        // Union by rank: by default i's chain joins j's root, but when i's root
                        // has the higher rank, j's chain joins i's root instead; equal ranks raise
                        // the new parent's rank.
                        int _child = _i;
                        int _parent = _x;
                        if (_ranks[_y] > _ranks[_x])
                        {
                            _child = _j;
                            _parent = _y;
                        }

                        if (_ranks[_y] == _ranks[_x])
                            _ranks[_parent]++;

                        // 2-й шаг - назначаем родителя меньшего ранга
                        while (_child != oParents[_child])
                        {
                            // Each node on the child's path is pointed straight at the new parent,
                            // compressing that path; the child's old root ends the loop and is
                            // linked just after it.
                            int _z = oParents[_child];
                            oParents[_child] = _parent;
                            _child = _z;
                        }

                        oParents[_child] = _parent;
                    }
                }
            }
        }

        public static void GetRoots(List<DraftSegment> iSegments, List<int> ioTree, out List<int> oRoots)
        {
            // Roots are collected in ascending index order. Every other entry is rewritten to
            // point directly at its root, so afterwards ioTree[i] gives the group root of every i.
            oRoots = new List<int>();

            for (int _i = 0; _i < iSegments.Count; _i++)
            {
                if (ioTree[_i] == _i)   // Если корень
                    oRoots.Add(_i);
                else
                {
                    // 1-й шаг - получаем корень
                    int _x;                             // Корень i-го элемента
                    for (_x = ioTree[_i]; _x != ioTree[_x]; _x = ioTree[_x]) ;
                    
                    // 2-й шаг - связываем все элементы пути напрямую с корнем
                    int _y = _i;
                    while(_y != _x)
                    {
                        int _z = ioTree[_y];
                        ioTree[_y] = _x;
                        _y = _z;
                    }
                }
            }
        }

        public static int FirstSearchIndexLines(List<DraftSegment> iSegments, int iIdx, double iAngularTolerance, double iLinearTolerance)
        {
            // Folds the angle into the range from 0 up to 180, with 180 becoming 0.
            double iTol = iSegments[iIdx].Angle < 180 ? iSegments[iIdx].Angle : iSegments[iIdx].Angle - 180;

            // Near-horizontal segments sit at both ends of the sorted order, so all earlier
            // segments are searched.
            if (iTol < iAngularTolerance || iTol > 180 - iAngularTolerance)
                return 0;

            iTol -= iAngularTolerance;

            int _start = 0;
            int _finish = iIdx;

            // Двоичный поиск
            while (_finish > _start)
            {
                // Lower-bound search below iIdx for the first folded angle of at least angle minus
                // tolerance; with tolerance 2 and angle 45 it finds the first at or above 43. The
                // list must be sorted ascending by folded angle.
                int _m = (_start + _finish) / 2;
                if ((iSegments[_m].Angle < 180 ? iSegments[_m].Angle : iSegments[_m].Angle - 180) < iTol)
                    _start = _m + 1;
                else
                    _finish = _m;
            }

            return _start;
        }


        public static int FirstSearchIndexP1Y(List<DraftSegment> iSegments, int iIdx, double iAngularTolerance, double iLinearTolerance)
        {
            // Lower bound for the first earlier segment whose P1.Y reaches this segment's P0.Y
            // minus the tolerance. With the list sorted ascending by P1.Y, every segment before it
            // lies wholly at smaller Y by more than the tolerance.
            double iTol = iSegments[iIdx].P0.Y - iLinearTolerance;

            int _start = 0;
            int _finish = iIdx;

            // Двоичный поиск
            while (_finish > _start)
            {
                int _m = (_start + _finish) / 2;
                if (iSegments[_m].P1.Y < iTol)
                    _start = _m + 1;
                else
                    _finish = _m;
            }

            return _start;
        }

        // Заглушка, для наклонных сегментов и именно обычного порядка. Проходит через весь массив, отметрая только тривиальное сравнение
        public static int FirstSearchIndexId(List<DraftSegment> iSegments, int iIdx, double iAngularTolerance, double iLinearTolerance)
        {
            return 0;
        }
    }
}
