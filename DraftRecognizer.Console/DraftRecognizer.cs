/*
 * Indexes drafts from XPS files into a per-database SQL store and removes them again. Recognize
 * and Delete each add the named SQL connection, do their work, then remove it. Recognize loads the
 * file into a DraftParser, builds its nodes, clears earlier rows and thumbnails under the same
 * draft name, then writes one thumbnail and one row per node, both keyed by node index. Deleting
 * by object GUID looks up draft names first so their thumbnails can still be found after the rows
 * are gone.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Xml.Serialization;
using DraftRecognizer.Common;
using DraftRecognizer.Utilities;
using PilotSearcher.SQL;
using log4net;

namespace DraftRecognizer.Console
{
    public class DraftRecognizer
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(DraftRecognizer));

        private readonly IDirectoryProvider _directoryProvider;
        private readonly string _databaseName;
        private readonly string _pathThumb;
        private readonly string _pathDatabase;
        private readonly int _maxSize;

        /// <summary>
        /// The name and paths are captured once here; only ClearIndex asks the provider again at
        /// call time.
        /// </summary>
        public DraftRecognizer(
            IDirectoryProvider directoryProvider)
        {
            _directoryProvider = directoryProvider;
            _databaseName = _directoryProvider.DatabaseName;
            _pathDatabase = _directoryProvider.GetIndexDatabasePath();
            _pathThumb = _directoryProvider.GetThumbDirectory();
            _maxSize = int.MaxValue;
        }

        public void Recognize(string filePath, Guid objectId)
        {
            // When the connection cannot be added, the SQL error and exception are logged and
            // nothing is indexed.
            if (!SQLConnection.AddConnection(_databaseName, _pathDatabase))
            {
                Log("Database: " + _databaseName + ". SQL error: " + SQLConnection.Errors, SQLConnection.Exception);
                return;
            }
            // The connection is removed even when Update throws.
            try
            {
                this.Update(filePath, objectId);
            }
            finally
            {
                SQLConnection.RemoveConnection(_databaseName);
            }
        }

        public void Delete(Guid objectId)
        {
            if (!SQLConnection.AddConnection(_databaseName, _pathDatabase))
            {
                Log("Database: " + _databaseName + ". SQL error: " + SQLConnection.Errors, SQLConnection.Exception);
                return;
            }
            this.DeleteInternal(objectId);
            SQLConnection.RemoveConnection(_databaseName);
        }

        // Inner methods

        private void Update(string iName, Guid guidDraft)
        {
            // The base file name is the draft name for rows and thumbnails, so files sharing a
            // base name in different folders map to the same entries.
            string name = Path.GetFileNameWithoutExtension(iName);
            DraftParser parser = new DraftParser();
            // The reader fills the parser and is disposed before building starts; load errors are
            // logged and cleared, and the index is left untouched.
            using (XPSReader reader = new XPSReader(parser))
            {
                // Load components
                reader.MaxFileSize = _maxSize;
                reader.LoadFile(iName);

                // Check errors
                if (reader.Errors.Count != 0)
                {
                    Log($"Cannot load {iName}: {string.Join("; ", reader.Errors)}");
                    reader.Errors.Clear();
                    return; 
                }
            }

            // Build components and nodes
            parser.Settings.WriteComponents = false;
            parser.PrepareInput();
            parser.BuildComponents(name);
            parser.BuildAxes(name);
            parser.BuildNodes();

            // Build thumbnails
            Delete(iName);
            // The Delete call above clears this draft name's old rows and thumbnails, so
            // re-indexing a file replaces its entries; if that call fails it is only logged and
            // indexing carries on.
            for (int j = 0; j < parser.Nodes.Count; j++)
            {
                SaveThumb(name, j, parser);
            }

            // Write graph to database
            for (int j = 0; j < parser.Nodes.Count; j++)
            {
                // A failed insert is logged and the loop moves on, so only some of the nodes may
                // be stored.
                if (!Node.Insert(_databaseName, guidDraft, name, j, parser.Nodes[j]))
                {
                    Log(
                        string.Format("Database: {0}. SQL error: {1}", _databaseName, SQLConnection.Errors),
                        SQLConnection.Exception);
                }
            }
        }

        public void ClearIndex()
        {
            // Directory.Delete throws DirectoryNotFoundException when the directory is missing.
            Directory.Delete(_directoryProvider.GetDatabaseDirectory(), true);
        }

        /// <summary>
        /// Rows are removed by draft name rather than GUID; if that fails, the thumbnails are kept.
        /// </summary>
        private void Delete(string iName)
        {
            string name = Path.GetFileNameWithoutExtension(iName);

            if (!Node.Delete(_databaseName, name))
            {
                Log(
                    string.Format("Database: {0}. SQL error: {1}", _databaseName, SQLConnection.Errors),
                    SQLConnection.Exception);
                return;
            }
            // The pattern matches every thumbnail of the draft, e.g. plan.node0 and plan.node12
            // with any extension for a draft named plan; file errors are logged, not thrown.
            try
            {
                // Delete thumbnails
                foreach (string fileName in Directory.GetFiles(_pathThumb, name + ".node" + "*.*"))
                {
                    File.Delete(fileName);
                }
            }
            catch (Exception ex)
            {
                Log("An Error occurred when delete thumbnail", ex);
            }
        }

        /// <summary>
        /// Guid.Empty is ignored. Names are selected before the delete because the thumbnail lookup
        /// needs them after the rows are removed; a select or delete failure is logged and leaves
        /// all files alone, and file deletion errors are ignored.
        /// </summary>
        private void DeleteInternal(Guid iGuid)
        {
            if (iGuid == Guid.Empty)
            {
                return;
            }

            if (!Node.Select(_databaseName, iGuid, out var names))
            {
                Log(
                    string.Format("Database: {0}. SQL error: {1}", _databaseName, SQLConnection.Errors),
                    SQLConnection.Exception);
                return;
            }

            if (!Node.Delete(_databaseName, iGuid))
            {
                Log(
                    string.Format("Database: {0}. SQL error: {1}", _databaseName, SQLConnection.Errors),
                    SQLConnection.Exception);
                return;
            }

            foreach (string draftName in names)
            {
                try
                {
                    string name = Path.GetFileNameWithoutExtension(draftName);
                    foreach (string fileName in Directory.GetFiles(_pathThumb, name + ".node" + "*.*"))
                    {
                        File.Delete(fileName);
                    }
                }
                catch (Exception)
                {
                    // Ignored
                }
            }
        }

        /// <summary>
        /// Writes one node's thumbnail as an XPS page sized to its bounding box, holding its
        /// segments moved so the box's first corner is the origin, plus a short line per ray.
        /// </summary>
        private void SaveThumb(string iFileName, int idx, DraftParser iParser)
        {
            GraphNode node = iParser.Nodes[idx];

            // Find component
            int componentIdx = 0;
            // Takes the component whose left, bottom, right and top equal the box corners exactly;
            // with no match componentIdx ends at Components.Count, and the page segments
            // intersecting the node are used instead.
            for (; componentIdx < iParser.Components.Count; componentIdx++)
                if (node.Box[0].X == iParser.Components[componentIdx].GetLeft() &&
                    node.Box[0].Y == iParser.Components[componentIdx].GetBottom() &&
                    node.Box[1].X == iParser.Components[componentIdx].GetRight() &&
                    node.Box[1].Y == iParser.Components[componentIdx].GetTop())
                {
                    break;
                }

            // If it componet wasn't found simply select required segments
            var srcSeg = componentIdx < iParser.Components.Count ? iParser.Components[componentIdx].Segments : iParser.Segments.FindAll(x => node.IsIntersect(x));

            // Shift coordinates to 0 x 0 point
            Vector shift = new Point(0, 0) - node.Box[0];
            var segments = new System.Collections.Generic.List<DraftSegment>(srcSeg.Count + node.Rays.Count);
            // Example: with Box[0] at (100, 50), a segment from (110, 60) to (130, 60) becomes
            // (10, 10) to (30, 10).
            segments.AddRange(srcSeg.Select(x => new DraftSegment(x.P0 + shift, x.P1 + shift, x.Thickness, x.Color)));

            // Add rays
            foreach (var angle in node.Rays)
            {
                // Ray angles are in degrees; each ray is a red line of thickness 3 running 8 units
                // from the center, so 90 degrees ends 8 units along positive Y.
                var angleRad = (angle / 180) * Math.PI;
                segments.Add(
                    new DraftSegment(node.Center + shift,
                        node.Center + 8 * new Vector(Math.Cos(angleRad), Math.Sin(angleRad)) + shift, 3, Colors.Red));
            }

            // Preserve page size
            Size size = iParser.Size;

            // Create file name
            string xpsName = Path.Combine(_pathThumb, iFileName + ".node" + idx + XPSReader.XPS_EXT);
            if (!Directory.Exists(Path.GetDirectoryName(xpsName)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(xpsName));
            }

            // Save thumbnail
            using XPSReader writer = new XPSReader(iParser);
            Vector subVector = node.Box[1] - node.Box[0];
            // The parser's size is set to the box size only for writing; write failures are caught
            // and logged, so the page size is still restored below.
            iParser.SetSize(subVector.X, subVector.Y);
            try
            {
                writer.OpenXPSDocument(xpsName);
                writer.SaveXPSPage(segments);
                writer.CloseXPSDocument();
            }
            catch(Exception ex)
            {
                Log($"Fail to write thumbnails in {xpsName}. Error: {ex.Message}", ex);
            }

            iParser.SetSize(size.Width, size.Height);
        }

        /// <summary>
        /// All messages go out at error level, with the exception attached when one is given.
        /// </summary>
        private void Log(string iText, Exception ex = null)
        {
            // Write to log
            Logger.Error(iText, ex);
        }
    }
}
