/*
 * Turns loose drawing segments and text into symmetry-axis lines and graph nodes for each
 * connected part of a drawing, through stages that must be called in order. AddInputSegment
 * buffers segments and TakeInput moves them into the inherited segment list. PrepareInput filters
 * and glues them and strips borders and notes, and BuildComponents splits them into components and
 * cleans each one. BuildAxes runs dash-line, zigzag and trapezium recognizers per component and
 * stores each component's output segments. BuildNodes then turns those outputs into nodes scored
 * against the average component area, which FindNode can match against each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Documents;
using System.Windows.Media;
using System.IO;


namespace DraftRecognizer.Utilities
{
    /// <summary>
    /// Inherits the segment list, size, results and output segments from DraftComponent and treats
    /// the whole page as one component holding the others.
    /// </summary>
    public class DraftParser : DraftComponent //Класс для определения осей симметрии чертежа
    {
        /// <summary>
        /// Input is buffered here in chunks of at most 1000 segments until TakeInput flattens it.
        /// </summary>
        private List<List<DraftSegment>> _input;
        /// <summary>
        /// BuildNodes appends every component's nodes here, and FindNode indexes into this list.
        /// </summary>
        private List<GraphNode> _allNodes;
        private List<DraftComponent> _components;
        private List<DraftText> _lstText;
        private List<Glyphs> _lstNotes;    //Содержит ноты (надписи не на осях)
        /// <summary>
        /// Set only by SetTolerance, so it stays zero until that call and all tolerance-scaled
        /// steps then work with zero.
        /// </summary>
        private double _linearTolerance;
        /// <summary>
        /// Mean bounding-box area of the components, computed at the end of BuildComponents and
        /// used to adjust node probabilities.
        /// </summary>
        private double _avgArea;

        /// <summary>
        /// Multiplied by the page size in SetTolerance, e.g. a page size of 1000 gives a linear
        /// tolerance of 2.0.
        /// </summary>
        private const double _relativeTolerance = 0.002;
        private const double _maxAngleGroupThickness = 2.0; // Максимальая разность 2х углов при которой они считаюстя одной группой
        /// <summary>
        /// Passed as the external-segment parameter to both tree builds and to segment gluing.
        /// </summary>
        private const double _externalSegment = 2.0;
        /// <summary>
        /// Passed to CreateNodes on both the first attempt and the retry.
        /// </summary>
        private const double _internalSegment = 0.9;
        /// <summary>
        /// Enlargement for the second CreateNodes attempt, used only when the first attempt at 1.1
        /// yields no nodes.
        /// </summary>
        private const double _forceSegmentNodeEnlargement = 2.0;
        private const double _minThickness = 0.5;
        private const double _enlargementSegment = 0.2;
        public ParserSettings Settings;

        [ThreadStatic]
        private static DraftSegmentCompareYMax draftSegmentCompareYMax = new DraftSegmentCompareYMax();


        public double LinearTolerance
        {
            get { return _linearTolerance; }
        }

        public List<GraphNode> Nodes
        {
            get { return _allNodes; }
        }

        public List<DraftComponent> Components
        {
            get { return _components; }
        }

        public List<DraftText> Texts
        {
            get { return _lstText; }
        }

        public List<Glyphs> Notes
        {
            get { return _lstNotes; }
        }


        /// <summary>
        /// Allocates every list up front, so the stage methods and the getters never meet a null
        /// list.
        /// </summary>
        public DraftParser()
        {
            _input = new List<List<DraftSegment>>();
            _segments = new List<DraftSegment>();
            _allNodes = new List<GraphNode>();
            _components = new List<DraftComponent>();
            _lstText = new List<DraftText>();
            _lstNotes = new List<Glyphs>();
            Settings = new ParserSettings();
        }

        public void SetSize(double iWidth, double iHeight)
        {
            _size.Width = iWidth;
            _size.Height = iHeight;
        }

        /// <summary>
        /// The linear tolerance is proportional to the given size. Component search uses twice this
        /// value and the node sub-split uses five times it.
        /// </summary>
        public void SetTolerance(double iSize)
        {
            _linearTolerance = iSize * _relativeTolerance;
        }

        public void TakeInput() // Функция выполняет включение данных, полученных в других функциях.
        {
            // Sums the chunk sizes first so the merged list is allocated once with exactly enough
            // capacity.
            int NbSegments = _input.Sum(x => x.Count);

            _segments = new List<DraftSegment>(NbSegments);
            foreach (List<DraftSegment> segments in _input)
            {
                _segments.AddRange(segments);
                // Each chunk is emptied and then the chunk list itself, so a second call with no
                // new input replaces the segment list with an empty one.
                segments.Clear();
            }
            _input.Clear();
        }

        public List<DraftSegment> GetOutputSegments()
        {
            // Component outputs are gathered into the results only while the results are empty.
            // BuildAxes clears them, so the next call collects them again.
            if (_results.Count == 0)
            {
                foreach (DraftComponent component in _components)
                {
                    _results.AddRange(component.OutputSegments);
                }
            }

            List<DraftSegment> list = new List<DraftSegment>();

            // The caller gets a new list, so adding or removing items does not touch the parser's
            // own list.
            list.AddRange(this.OutputSegments); // нужно клонировать - список может меняться в парсере

            return list;
        }

        /// <summary>
        /// Builds a WPF Glyphs element from the text, origin, fill and em size and stores it among
        /// the notes.
        /// </summary>
        public void AddNote(string iString, double iX, double iY, Brush iBrush, double iSize)
        {
            Glyphs item = new Glyphs();
            item.UnicodeString = iString;
            item.OriginX = iX;
            item.OriginY = iY;
            item.Fill = iBrush;
            item.FontRenderingEmSize = iSize;
            _lstNotes.Add(item);
        }
        /// <summary>
        /// Same as the full overload with a dark gray fill and a size of 12.
        /// </summary>
        public void AddNote(string iString, double iX, double iY)
        {
            AddNote(iString, iX, iY, Brushes.DarkGray, 12);
        }

        public void AddInputSegment(DraftSegment iSeg)
        {
            if (_input.Count == 0)
            {
                _input.Add(new List<DraftSegment>(1000));
            }
            // Opens a new chunk when the last one reaches 1000 segments. Existing chunks never
            // grow past that, so they are never reallocated.
            if (_input[_input.Count - 1].Count == 1000)
            {
                _input.Add(new List<DraftSegment>(1000));
            }

            _input[_input.Count - 1].Add(iSeg);
        }

        /// <summary>
        /// Removes connected components whose bounding box is small on both axes compared with the
        /// whole set. The caller's list is rewritten in place, so the component that owns it sees
        /// the result.
        /// </summary>
        public void FilterCoincidenceComponents(List<DraftSegment> iSegments, IncidenceGraph iGraph, double iTolerance)
        {
            // Найдём параметры всех компонент, чтофильтровать их с целью удалить таблички с наложенными прямоугольниками
            double lmaxX, lmaxY, lminX, lminY;
            // The bounding box of all segments is the reference size. With tolerance 0.1 and an
            // overall box of 200 by 100, a component is dropped only if it is at most 20 wide and
            // at most 10 high.
            DraftSegment.ComputeBBox(iSegments, out lminX, out lmaxX, out lminY, out lmaxY);
            double ldLx = lmaxX - lminX;
            double ldLy = lmaxY - lminY;
            // Компоненты аппроксимируем как минимум прямоугольниками, которые будут иметь стороны не меньше чем параметры всей компоненты
            int lcomponentsNumber = iGraph.getNbComponents();
            int[] lshouldBeDeleted = new int[lcomponentsNumber];
            double[] lminX_comp = new double[lcomponentsNumber];
            double[] lmaxX_comp = new double[lcomponentsNumber];
            double[] lminY_comp = new double[lcomponentsNumber];
            double[] lmaxY_comp = new double[lcomponentsNumber];

            for (int compI = 0; compI < lcomponentsNumber; compI++)
            {
                lshouldBeDeleted[compI] = 0; // Пусть лучше не удаляется, чем наоборот
                DraftSegment.ComputeBBox(iGraph.getComponentSegments(compI), out lminX_comp[compI], out lmaxX_comp[compI], out lminY_comp[compI], out lmaxY_comp[compI]);
                // Both sides must be within the limit. A long thin component, such as a 150 by 5
                // rule, stays.
                if (lmaxX_comp[compI] - lminX_comp[compI] <= iTolerance * ldLx && lmaxY_comp[compI] - lminY_comp[compI] <= iTolerance * ldLy)
                {
                    lshouldBeDeleted[compI] = 1; // Теперь оно точно будет удалено её компоненты
                }
            }
            // Поудаляем компоненты, которые попали на пустовку
            int ignoreStart = lcomponentsNumber;
            // The test reads the counter before decrementing it, so the body visits indices from
            // the last one down to 0. Going backwards keeps the lower indices still to be visited
            // unaffected by any shift a removal may cause.
            while ((ignoreStart--) > 0)
            {
                if (lshouldBeDeleted[ignoreStart] == 1)
                {
                    iGraph.removeComponentSegmentList(ignoreStart);
                }
            }
            // Обновим компоненты, из которых мы удалили ненужные
            var lnewComponents = iGraph.getComponentedSegments();
            // Очистим стартовый лист
            iSegments.RemoveAll(x => true);
            // The list is refilled component by component, so the surviving segments end up
            // grouped by component rather than in their earlier order.
            for (int compI = 0; compI < lnewComponents.Count; compI++)
            {
                foreach (var line in lnewComponents[compI])
                {
                    iSegments.Add(line);
                }
            }
        }

        /// <summary>
        /// Builds a fresh incidence graph of the segments, computes its components and filters
        /// them. When the setting is on, it writes the components to XPS files with different
        /// suffixes before and after filtering.
        /// </summary>
        public void FindFilterCoincidenceComponents(List<DraftSegment> iSegments, double iTolerance, string iFileName)
        {
            IncidenceGraph lnew_graph = new IncidenceGraph();
            lnew_graph.AddSegments(iSegments);
            lnew_graph.calcComponents();
            XPSReader lnewReader = new XPSReader(this);
            if (Settings.WriteCoincidenceComponents)
            {
                lnewReader.SaveColoredFileXPS(iFileName, ".coinfound", lnew_graph.getComponentedSegments());
            }
            FilterCoincidenceComponents(iSegments, lnew_graph, iTolerance);
            if (Settings.WriteCoincidenceComponents)
            {
                lnewReader.SaveColoredFileXPS(iFileName, ".coinfiltered", lnew_graph.getComponentedSegments());
            }
        }

        //-----------------------------------------VVV Этап 1: подготовка входных данных VVV-----------------------------------------

        public void PrepareInput()
        {
            // Short segments are removed and only non-empty horizontal texts are kept before
            // cleaning. RemoveNotes therefore sees only those texts.
            FilterSegments();
            FilterTexts();

            //Важно! Склейка сегментов.
            if (Settings.GlueSegments)
            {
                GlueSegments();
            }    
          
            // The cleaner works on the parser's own segment list and page size, so borders and
            // notes are removed from the page-level segments.
            DraftCleaner cleaner = new DraftCleaner(this._segments, this.Size);

            cleaner.RemoveBorders();
            cleaner.RemoveNotes(_lstText);
        }

        //-----------------------------------------VVV Этап 2: выделение компонент VVV-----------------------------------------

        public void BuildComponents(string iFileName) // Функция в результате дает полный список компонент
        {
            // Components are searched with twice the linear tolerance, so TakeInput, PrepareInput
            // and SetTolerance are expected to have run first.
            FindComponents();
            if (Settings.WriteComponents == true)
            {
                XPSReader reader = new XPSReader(this);
                reader.SaveColoredFileXPS(iFileName, ".circlesIn", _components);
                DraftComponent.FilterComponents(_components, this.Size);
                reader.SaveColoredFileXPS(iFileName, ".circlesOut", _components);
            }
            else
            {
                DraftComponent.FilterComponents(_components, this.Size);
            }
            // Each component is cleaned only after filtering, so dimensions, arrows, hatching and
            // tables are removed only from the components that survive. Table removal is given the
            // whole page area, not the component area.
            foreach (DraftComponent component in this.Components)
            {
                DraftCleaner cleaner = new DraftCleaner(component.Segments, component.Size);

                cleaner.RemoveDimensions();
                cleaner.RemoveArrowDimensions();
                cleaner.RemoveHatching();
                cleaner.RemoveTables(this.Size.Width * this.Size.Height);
            }

            // Stays 0 when there are no components. For components of 10 by 20 and 30 by 10 the
            // mean is (200 + 300) / 2 = 250.
            _avgArea = 0;
            if (this.Components.Count > 0)
            {
                Components.ForEach(x => _avgArea += x.Size.Height * x.Size.Width);
                _avgArea /= this.Components.Count;
            }
        }

        //-----------------------------------------VVV Этап 3: выделения линий симметрий VVV-----------------------------------------

        public void BuildAxes(string iFileName)
        {
            // Clearing the results makes the next GetOutputSegments call collect the new component
            // outputs.
            _results.Clear();

            // Keeps the input's directory and name without its extension, so per-component debug
            // files are named like name.comp0.xps plus the writer's suffix.
            string iOutName = Path.Combine(Path.GetDirectoryName(iFileName), Path.GetFileNameWithoutExtension(iFileName));
            for (int i = 0; i < _components.Count; i++)
            {
                List<DraftSegmentGroup> lResultLines = new List<DraftSegmentGroup>();
                bool isResultFound = false;
                // The call comes before the OR, so every enabled recognizer runs even when an
                // earlier one already reported a result.
                isResultFound = ProcessComponentStrongPatterns(_components[i], ref lResultLines) || isResultFound;
                
                // Coincidence filtering runs between the two recognizer groups. The dash and
                // zigzag search see the unfiltered segments, while the trapezium search sees the
                // filtered ones.
                if (Settings.FilterCoincidenceComponents)
                {
                    FindFilterCoincidenceComponents(_components[i].Segments, 0.1, iOutName + ".comp" + i.ToString() + ".xps");
                }
                isResultFound = ProcessComponentWeakPatterns(_components[i], ref lResultLines) || isResultFound;
                
                // The flag only says that some recognizer was enabled. With none enabled, the
                // component's cleaned segments become its output unchanged.
                if (isResultFound)
                {
                    _components[i].SetOutputSegments(lResultLines);
                }
                else
                {
                    _components[i].SetOutputSegments(_components[i].Segments);
                }

                
            }
        }

        //-----------------------------------------VVV Этап 4: определение основных узлов VVV-----------------------------------------

        public void BuildNodes()
        {
            // With node building disabled, the node list keeps whatever it already held.
            if (!Settings.BuildNodes) return;

            foreach (DraftComponent component in this._components)
            {
                FindNodes(component, true);
            }
        }

        //-----------------------------------------VVV Вспомогательные функции VVV-----------------------------------------


        private bool ProcessComponentStrongPatterns(DraftComponent iComponent, ref List<DraftSegmentGroup> oResLines)
        {
            // The result becomes true as soon as a recognizer is enabled, whether or not it finds
            // anything.
            bool lResultFound = false;
            // Выделение прямых пунктирных линий
            if (Settings.RecognizeDashLines)
            {
                // Sorts the component's segments in place, so the component's segment order
                // changes for every later stage.
                DraftSegmentComparerAngle comparerA = new DraftSegmentComparerAngle(_maxAngleGroupThickness);
                iComponent.Segments.Sort(comparerA);
                List<DraftSegmentGroup> oLines;
                FindLines(iComponent.Segments, out oLines);

                foreach (DraftLine item in oLines)
                {
                    item.Sort();
                    item.BuildMainSegment();
                }

                foreach (DraftLine line in oLines)
                {
                    // Glued dash lines are appended to the shared result list.
                    line.GlueDashSegments(_linearTolerance, oResLines);
                }

                // The cast to DraftLine works because BuildAxes passes a fresh list and zigzag
                // results are added only later. Each glued line is then clipped to the component's
                // segments.
                foreach (DraftLine line in oResLines)
                {
                    line.CutLineToBounds(iComponent.Segments);
                }

                lResultFound = true;
            }

            if (Settings.RecognizeZigzag)
            {
                // The incidence graph and the pixel table are built from the same segments, and
                // the zigzag check uses both.
                IncidenceGraph incidenceGraph = new IncidenceGraph();
                incidenceGraph.AddSegments(iComponent.Segments);
                incidenceGraph.createGraph();

                PixelTable zigzagTable = new PixelTable();
                zigzagTable.addSegments(iComponent.Segments);
                zigzagTable.createTable();

                DraftZigzag zigzagProcessor = new DraftZigzag(incidenceGraph, zigzagTable);
                zigzagProcessor.CheckAllSegments();

                oResLines.AddRange(zigzagProcessor.GetZigzagSegments());

                lResultFound = true;
            }
            return lResultFound;
        }

        private bool ProcessComponentWeakPatterns(DraftComponent iComponent, ref List<DraftSegmentGroup> oResLines)
        {
            bool lResultFound = false;
            if (Settings.RecognizeTrapezium)
            {
                List<DraftSegmentGroup> oTrapeziumLines;
                FindTrapezoidBlocks(iComponent.Segments, out oTrapeziumLines);
                // Groups of one segment are dropped before main segments are built, so every
                // remaining trapezium has at least two segments.
                oTrapeziumLines.RemoveAll(x => x.Count <= 1);

                foreach (DraftTrapezium line in oTrapeziumLines)
                {
                    line.Sort();
                    line.BuildMainSegment(_linearTolerance);
                }

                // Weight filtering runs on the whole set of trapezia at once, before they join the
                // shared results.
                DraftTrapezium.FilterByWeight(oTrapeziumLines);

                oResLines.AddRange(oTrapeziumLines);

                lResultFound = true;
            }

            return lResultFound;
        }


        /// <summary>
        /// Picks the segments to turn into nodes, creates the nodes and, in one case, splits the
        /// component and recurses once. The flag is false on the recursive call, so the split never
        /// goes deeper.
        /// </summary>
        private void FindNodes(DraftComponent iComponent, bool iRecursiveCall)
        {
            List<GraphNode> nodes;
            List<DraftSegment> arr = null;

            // When the page itself has no output segments, the component's own outputs are used.
            // Otherwise the page outputs that intersect the component's bounding box are used.
            if (this.OutputSegments.Count == 0)
            {
                arr = iComponent.OutputSegments;
            }
            else
            {
                double xMin, xMax, yMin, yMax;

                iComponent.GetBoundingBox(out xMin, out xMax, out yMin, out yMax);

                arr = this.OutputSegments.FindAll(x => DraftCleaner.IsIntersected(xMin, xMax, yMin, yMax, x));
            }
            if (arr.Count == 0) return;

            // The first attempt uses an enlargement of 1.1. An empty result triggers the retry
            // with the larger enlargement below.
            iComponent.CreateNodes(arr, 1.1, _internalSegment, out nodes);

            if (nodes.Count == 0)
            {
                iComponent.CreateNodes(arr, _forceSegmentNodeEnlargement, _internalSegment, out nodes);
            }
            else if (nodes.Count > 1 && _components.Count == 1 && iRecursiveCall)
            {
                // Several nodes in a drawing with a single component cause the outputs to be split
                // into sub-components with five times the linear tolerance. The node list just
                // made is dropped, and only the sub-components' nodes are kept.
                List<DraftComponent> subComponents = new List<DraftComponent>();

                double tolerance = _linearTolerance * 5;

                DraftComponent.FindComponents(arr, tolerance, subComponents);

                foreach (DraftComponent subComponent in subComponents)
                {
                    FindNodes(subComponent, false);
                }

                return;
            }

            // Probabilities are adjusted against the average component area from BuildComponents,
            // so BuildComponents must run first or the average is 0.
            GraphNodePostProcessor.FixProbability(iComponent, _avgArea, nodes);

            this._allNodes.AddRange(nodes);
        }

        /// <summary>
        /// Fills the component list in place and does not clear it, so repeated calls add to the
        /// existing components.
        /// </summary>
        private void FindComponents()
        {
            DraftComponent.FindComponents(this._segments, _linearTolerance * 2, this._components);
        }

        //-----------------------------------------VVV Функции выделения распознавателей VVV-----------------------------------------
        /// <summary>
        /// Функция выделения прямых линий, состоящих из кирпичиков, фрагментов окружностей и других кривых.
        /// </summary>
        private static void FindLines(List<DraftSegment> iSegments, out List<DraftSegmentGroup> oResults)
        {
            // Sorts the caller's list in place by angle before the tree is built.
            iSegments.Sort(new DraftSegmentComparerAngle(0));

            List<int> arr;
            // For each segment, arr holds the root of its collinear group. The search uses the
            // collinearity test, the external-segment constant and the minimum thickness.
            DraftSegment.BuildTree(iSegments, DraftSegment.ColinearSegments, DraftSegment.FirstSearchIndexLines, _externalSegment, _minThickness, out arr);
            List<int> roots;
            DraftSegment.GetRoots(iSegments, arr, out roots);

            oResults = new List<DraftSegmentGroup>();

            for (int i = 0; i < roots.Count; i++)
                oResults.Add(new DraftLine());

            // Each segment goes to the group whose root equals its entry in arr. IndexOf is a
            // linear search, so the cost grows with segments times roots.
            for (int i = 0; i < iSegments.Count; i++)
            {
                int idx = roots.IndexOf(arr[i]);
                oResults[idx].AddSegment(iSegments[i]);
            }
        }

        /// <summary>
        /// Функция выделения трапециевидных блоков сегментов.
        /// </summary>
        private static void FindTrapezoidBlocks(List<DraftSegment> iSegments, out List<DraftSegmentGroup> oResults)
        {
            // Same grouping as FindLines, but with the trapezoid test and the enlargement
            // constant, and it builds DraftTrapezium groups.
            iSegments.Sort(new DraftSegmentComparerAngle(0));

            List<int> arr;
            DraftSegment.BuildTree(iSegments, DraftSegment.TrapezoidSegments, DraftSegment.FirstSearchIndexLines, _externalSegment, _enlargementSegment, out arr);
            List<int> roots;
            DraftSegment.GetRoots(iSegments, arr, out roots);

            oResults = new List<DraftSegmentGroup>();

            for (int i = 0; i < roots.Count; i++)
                oResults.Add(new DraftTrapezium());

            for (int i = 0; i < iSegments.Count; i++)
            {
                int idx = roots.IndexOf(arr[i]);
                oResults[idx].AddSegment(iSegments[i]);
            }
        }
        //-----------------------------------------VVV Дополнительные функции VVV-----------------------------------------

        private void FilterSegments()
        {
            //Удалили очень маленькие объекты
            _segments.RemoveAll(x => x.Length < 2 || x.Length < 1.5 * x.Thickness);
        }

      

        private bool RotateDraft()
        {
            bool result = false;
            if (this._lstText.Count > 20)
            {
                int hor = this._lstText.Sum(x => x.IsHorizontal ? 1 : 0);
                int ver = this._lstText.Sum(x => x.IsVertical ? 1 : 0);
                if (ver > 2 * hor)
                {
                    result = true;
                }
            }
            else
            {
                result = this.Size.Height >= this.Size.Width;
            }

            if (result == true)
            {
                foreach (DraftSegment seg in this._segments)
                {
                    seg.RotateСounterСlockwise(this.Size.Width);
                }
                foreach (DraftText txt in this._lstText)
                {
                    txt.Rotate(this.Size.Width);
                }
                this.SetSize(Size.Height, Size.Width);
            }
            return result;
        }

        private void UndoRotateDraft()
        {
            foreach (DraftSegment seg in this._segments)
            {
                seg.RotateСlockwise(this.Size.Height);
            }
            this.SetSize(Size.Height, Size.Width);

        }

        /// <summary>
        /// Keeps only non-empty horizontal texts, which are the ones later given to note removal.
        /// </summary>
        private void FilterTexts()
        {
            _lstText.RemoveAll(x => x.Count == 0 || !x.IsHorizontal);
        }

        /// <summary>
        /// Склеивает соседние сегменты
        /// </summary>
        private void GlueSegments()
        {
            // Groups the page segments into collinear lines, glues each line and replaces the page
            // segments with the glued sub-segments.
            DraftSegmentComparerAngle comparerA = new DraftSegmentComparerAngle(_maxAngleGroupThickness);
            _segments.Sort(comparerA);

            List<DraftSegmentGroup> oLines;
            FindLines(_segments, out oLines);

            foreach (DraftLine item in oLines)
            {
                item.Sort();
                item.BuildMainSegment();
            }
            // The list can be emptied safely because the groups still hold references to every
            // segment.
            _segments.Clear();
            
            foreach (DraftLine line in oLines)
            {
                line.GlueSegments(_externalSegment, _linearTolerance);
                _segments.AddRange(line.SubSegments);
            }
        }

        /// <summary>
        /// Returns the indices of all other nodes equal to the chosen node within the angular
        /// tolerance, with rotation ignored when the setting says so. With an empty node list
        /// nothing is read and the result is empty.
        /// </summary>
        public void FindNode(int iPatternIdx, double iAngularTolerance, out List<int> oResult)
        {

            oResult = new List<int>();

            for (int i = 0; i < this.Nodes.Count; i++)
            {
                // Skipping the pattern itself keeps the node from matching itself.
                if (i == iPatternIdx) continue;

                if (this.Nodes[iPatternIdx].IsEqual(this.Nodes[i], iAngularTolerance, Settings.IgnoreRotation))
                {
                    oResult.Add(i);
                }
            }
            // The comparison puts y before x, so the matches are ordered by probability from
            // highest to lowest.
            oResult.Sort((x, y)=> this.Nodes[y].Probability.CompareTo(this.Nodes[x].Probability));
        }
    }
}
