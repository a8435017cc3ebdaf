/*
 * Answers a draft search request against one database's SQL index. The query becomes a single node
 * whose rays come either from a segment string or from a list of angles, then normalized and
 * sorted. Candidate nodes within the angular tolerance are read from the database, compared with
 * the query by DraftParser.FindNode, paged, and turned into result items. ProcessSearch adds the
 * named connection around this work and returns null if it cannot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using DraftRecognizer.Utilities;
using PilotSearcher.SQL;
using Node = PilotSearcher.SQL.Node;
using DraftRecognizer.Common;
using log4net;

namespace DraftRecognizer.Console
{
    class Searcher
    {
        /// <summary>
        /// Logs under the DraftRecognizer type's logger, so entries share that category.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(typeof(DraftRecognizer));

        private readonly RecognizerDirectoryProvider _directoryProvider;
        private readonly string _databaseName;
        private readonly string _pathDatabase;
        /// <summary>
        /// In degrees; used when the request leaves its tolerance at zero.
        /// </summary>
        private const double AngularTolerance = 2d;

        public Searcher(RecognizerDirectoryProvider directoryProvider)
        {
            _databaseName = directoryProvider.DatabaseName;
            _pathDatabase = directoryProvider.GetIndexDatabasePath();
            _directoryProvider = directoryProvider;
        }

        public SearchResult ProcessSearch(DraftSearchRequest searchRequest)
        {
            if (!SQLConnection.AddConnection(_databaseName, _pathDatabase))
            {
                Logger.Error("Database: " + _databaseName + ". SQL error: " + SQLConnection.Errors,
                    SQLConnection.Exception);
                return null;
            }

            var result = ProcessSearchInternal(searchRequest);
            SQLConnection.RemoveConnection(_databaseName);
            return result;
        }
        private SearchResult ProcessSearchInternal(DraftSearchRequest searchRequest)
        {
            var result = new SearchResult() { Found = new List<SearchResultItem>() };
            Logger.Info($"Angles: {(searchRequest.RayAngles == null ? "null" : string.Join(", ", searchRequest.RayAngles))}. Segments: \"{searchRequest.RaySegments ?? "null"}\". Rotate: {searchRequest.AllowRotate}. Eps: {searchRequest.AngularTolerance}. Pg size: {searchRequest.PageSize}. Pg index: {searchRequest.PageIdx}");

            // Load rays
            GraphNode node = new GraphNode();
            // A non-blank segment string takes precedence over RayAngles; if it is malformed or
            // yields no rays, a result with an empty Found list is returned.
            if (string.IsNullOrWhiteSpace(searchRequest.RaySegments))
            {
                if (searchRequest.RayAngles != null)
                {
                    foreach (var angle in searchRequest.RayAngles)
                        node.Rays.Add(angle);
                }
            }
            else
            {
                if (!LoadRays(searchRequest.RaySegments, node))
                {
                    Logger.Info($"Incorrect search request: {searchRequest.RaySegments}");
                    return result;
                }
            }

            if (node.Rays.Count == 0)
            {
                Logger.Info($"Empty search request");
                return result;
            }
            this.FixRays(node);

            double eps = searchRequest.AngularTolerance;
            if (eps == 0d)
                eps = AngularTolerance;

            DraftParser parser = new DraftParser();
            // The query node sits at index 0 and candidates follow from index 1, so parser node
            // idx corresponds to candidates[idx - 1] below.
            parser.Nodes.Add(node);
            parser.Settings.IgnoreRotation = searchRequest.AllowRotate;

            // Read data from database
            if (!Node.Select(_directoryProvider.DatabaseName, node.Rays, eps, out var candidates))
            {
                Logger.Fatal("Database: " + _directoryProvider.DatabaseName + ". SQL error: " +
                             SQLConnection.Errors, SQLConnection.Exception);
                return result;
            }

            if (candidates.Count == 0)
            {
                return result;
            }
            else
            {
                parser.Nodes.AddRange(candidates.Select(x => x.BuildGraphNode()));
            }

            // Find
            parser.FindNode(0, eps, out var foundNodes);
            // TotalFound counts all matches before paging. PageSize 0 disables paging; otherwise
            // the first PageIdx * PageSize matches are skipped and at most PageSize kept. Example:
            // 25 matches with PageSize 10 give 5 items for PageIdx 2 and none for PageIdx 3.
            result.TotalFound = foundNodes.Count;
            if (searchRequest.PageSize != 0)
            {
                if (foundNodes.Count <= searchRequest.PageIdx * searchRequest.PageSize)
                {
                    return result;
                }
                foundNodes.RemoveRange(0, searchRequest.PageIdx * searchRequest.PageSize);
                if (foundNodes.Count > searchRequest.PageSize)
                    foundNodes.RemoveRange(searchRequest.PageSize, foundNodes.Count - searchRequest.PageSize);
            }

            // foundNodes holds parser.Nodes indexes; position and probability come from the
            // matched node, names and GUID from its candidate row.
            foreach (var idx in foundNodes)
            {
                var item = new SearchResultItem();
                item.DraftName = candidates[idx - 1].DraftName;
                item.ThumbName = candidates[idx - 1].DraftName + ".node" + candidates[idx - 1].NodeId;
                item.X = parser.Nodes[idx].Center.X;
                item.Y = parser.Nodes[idx].Center.Y;
                item.LeftUpX = parser.Nodes[idx].Box[0].X;
                item.LeftUpY = parser.Nodes[idx].Box[0].Y;
                item.Probability = parser.Nodes[idx].Probability;
                item.ObjectId = Guid.Parse(candidates[idx - 1].DraftGuid);
                result.Found.Add(item);
            }

            parser.Nodes.Clear();

            return result;
        }

        /// <summary>
        /// Parses x,y points separated by semicolons with invariant culture, so the decimal
        /// separator is a dot; each consecutive pair of points is one segment. Empty items are
        /// skipped, but fewer than two items, any item without exactly two numbers, or an odd point
        /// count returns false.
        /// </summary>
        bool LoadRays(string iRays, GraphNode ioNode)
        {
            string[] items = iRays.Split(';');
            if (items.Length < 2)
            {
                return false;
            }

            List<Point> pts = new List<Point>(items.Length);
            for (int i = 0; i < items.Length; i++)
            {
                string item = items[i].Trim();
                if (string.IsNullOrEmpty(item))
                {
                    continue;
                }

                string[] subItems = item.Split(',');
                if (subItems.Length == 0)
                {
                    continue;
                }

                if (subItems.Length != 2)
                {
                    return false;
                }

                if (!double.TryParse(subItems[0], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture.NumberFormat, out var x))
                {
                    return false;
                }
                if (!double.TryParse(subItems[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture.NumberFormat, out var y))
                {
                    return false;
                }
                pts.Add(new Point(x, y));
            }

            if (pts.Count == 0 || pts.Count % 2 != 0)
            {
                return false;
            }

            // The center is the first segment's midpoint, or with four or more points the
            // intersection of the first two segments.
            var center = pts[0] + (pts[1] - pts[0]) / 2;
            if (pts.Count >= 4)
            {
                center = DraftSegment.IntersectSegments(pts[0], pts[1], pts[2], pts[3]);
            }

            // Points closer to the center than a tenth of the first segment's length give no ray.
            // Example: 0,0;10,0 has center (5, 0) and spacing 10, giving angles 180 and 0, which
            // FixRays turns into 0 and 180.
            double spacing = (pts[1] - pts[0]).Length;
            Vector xAxis = new Vector(1, 0);
            for (int i = 0; i < pts.Count; i++)
            {
                Vector v = pts[i] - center;
                if (v.Length < spacing * 0.1)
                    continue;
                ioNode.Rays.Add(Vector.AngleBetween(xAxis, v));
            }

            return true;
        }

        // Bring ray angles into the range [0, 360) and sort them
        void FixRays(GraphNode ioNode)
        {
            // Angles from LoadRays lie between -180 and 180, so one addition of 360 brings them
            // into range, e.g. -90 becomes 270; angles taken from RayAngles get the same single
            // addition.
            for (int i = 0; i < ioNode.Rays.Count; i++)
            {
                if (ioNode.Rays[i] < 0.0f)
                    ioNode.Rays[i] += 360.0f;
            }
            ioNode.Rays.Sort();
        }
    }
}
