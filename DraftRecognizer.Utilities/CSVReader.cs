/*
 * Reads and writes GraphNodes as one text line each, in the form Centre: x, y; Rays: a, b; Box:
 * x0, y0, x1, y1; Pr: p, using the invariant culture in both directions. LoadFile parses a file
 * line by line into the parser's Nodes list and tags each node with the file name. SaveFile writes
 * that same list to a .csv file beside the given path. Saving rounds coordinates and rays to two
 * decimals and the probability to four, so a save followed by a reload can change values slightly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;

namespace DraftRecognizer.Utilities
{
    public class CSVReader
    {
        public CSVReader(DraftParser iStorage)
        {
            _parser = iStorage;
        }

        /// <summary>
        /// Reads the pair at iStart and iStart + 1. A failure sets oError and leaves that
        /// coordinate at 0, while success leaves oError untouched, so callers must start from an
        /// empty message.
        /// </summary>
        private static Point ReadPoint(string[] iStr, int iStart, ref string oError)
        {
            const NumberStyles numberFormat =
                NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint |
                NumberStyles.AllowThousands | NumberStyles.AllowExponent;

            double x = 0;
            double y = 0;
            if (!double.TryParse(iStr[iStart], numberFormat, CultureInfo.InvariantCulture.NumberFormat, out x))
                oError = "X-coordinate is not a number.";
            else if (!double.TryParse(iStr[iStart + 1], numberFormat, CultureInfo.InvariantCulture.NumberFormat, out y))
                oError = "Y-coordinate is not a number.";

            return new Point(x, y);
        }

        public static GraphNode LoadNode(string iText, ref string oErrMsg)
        {
            GraphNode node = null;
            oErrMsg = string.Empty;

            const NumberStyles numberFormat =
                NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint |
                NumberStyles.AllowThousands | NumberStyles.AllowExponent;

            string[] sections = iText.Split(';');
            // A trailing ';' adds a fifth, empty section and is rejected.
            if (sections.Length != 4)
            {
                oErrMsg = "Wrong number of section: <Centre; Rays; Box; Pr>.";
                return null;
            }

            // Splitting on ':' and ',' puts the label in element 0, and its text is never checked:
            // "Centre: 1.5, 2" gives three parts.
            string[] center = sections[0].Split(':', ',');
            if (center.Length != 3)
            {
                oErrMsg = $"Expected string \"Centre: <X>, <Y>";
                return null;
            }
            node = new GraphNode(ReadPoint(center, 1, ref oErrMsg));
            if (!string.IsNullOrEmpty(oErrMsg))
                return null;

            string[] rays = sections[1].Split(':', ',');
            // The loop starts at 1 to skip the label. "Rays" without a colon adds no angles, while
            // "Rays: " with nothing after it fails on the blank entry.
            for (int i = 1; i < rays.Length; i++)
            {
                if(!double.TryParse(rays[i], numberFormat, CultureInfo.InvariantCulture.NumberFormat, out double ray))
                {
                    oErrMsg = $"Ray angle is not a number.";
                    return null;
                }
                node.AddAngle(ray);
            }

            string[] box = sections[2].Split(':', ',');
            if (box.Length != 5)
            {
                oErrMsg = $"Expected string \"Box: <X0>, <Y0>, <X1>, <Y1>";
                return null;
            }
            node.Box[0] = ReadPoint(box, 1, ref oErrMsg);
            if (!string.IsNullOrEmpty(oErrMsg))
                return null;
            node.Box[1] = ReadPoint(box, 3, ref oErrMsg);
            if (!string.IsNullOrEmpty(oErrMsg))
                return null;

            string[] pr = sections[3].Split(':', ',');
            // A Pr section with no ':' and no ',' holds no value.
            if (pr.Length < 2 || !double.TryParse(pr[1], numberFormat, CultureInfo.InvariantCulture.NumberFormat, out node.Probability))
            {
                oErrMsg = $"Probability is not a number.";
                return null;
            }

            return node;
        }

        public string LoadFile(string iFileName)
        {
            string tag = Path.GetFileNameWithoutExtension(iFileName);
            string[] lines = File.ReadAllLines(iFileName);
            if (lines.Length == 0)
                return string.Empty;

            string errMsg = string.Empty;
            for (int i = 0; i < lines.Length; i++)
            {
                GraphNode node = LoadNode(lines[i], ref errMsg);
                if (node == null || !string.IsNullOrEmpty(errMsg))
                    return $"Line {i + 1}; " + errMsg;

                node.Tag = tag;
                _parser.Nodes.Add(node);
            }

            return string.Empty;
        }

        public static void SaveNode(StringBuilder ioBuilder, Point iCenter, List<double> iRays, Point iBox0, Point iBox1, double iPr)
        {
            // {0:F} uses the invariant culture's two decimals, so 3.14159 is written as 3.14.
            ioBuilder.AppendFormat(CultureInfo.InvariantCulture, "Centre: {0:F}, {1:F}; ", iCenter.X, iCenter.Y);
            // The last ray ends the section with "; ". Without rays the section is "Rays; ", which
            // has no ':' and so loads as no rays.
            ioBuilder.Append(iRays.Count == 0 ? "Rays; " : "Rays: ");
            for (int i = 0; i < iRays.Count; i++)
                if (i == iRays.Count - 1)
                    ioBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0:F}; ", iRays[i]);
                else
                    ioBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0:F}, ", iRays[i]);

            ioBuilder.AppendFormat(CultureInfo.InvariantCulture, "Box: {0:F}, {1:F}, {2:F}, {3:F}; ", iBox0.X, iBox0.Y, iBox1.X, iBox1.Y);
            ioBuilder.AppendFormat(CultureInfo.InvariantCulture, "Pr: {0:F4}", iPr);
        }

        public static void SaveNode(GraphNode iNode, StringBuilder ioBuilder)
        {
            SaveNode(ioBuilder, iNode.Center, iNode.Rays, iNode.Box[0], iNode.Box[1], iNode.Probability);
            // ReadAllLines returns no empty line for the final CRLF, so a saved file reloads
            // without a blank-line error.
            ioBuilder.Append("\r\n");
        }

        public void SaveFile(string iFileName)
        {
            // Deleting first makes AppendAllText write a fresh file rather than extend an old one.
            string fname = Path.Combine(Path.GetDirectoryName(iFileName), Path.GetFileNameWithoutExtension(iFileName) + ".csv");
            if (File.Exists(fname))
                File.Delete(fname);

            StringBuilder builder = new StringBuilder();
            foreach (GraphNode node in _parser.Nodes)
                SaveNode(node, builder);

            File.AppendAllText(fname, builder.ToString());
        }

        /// <summary>
        /// Owner of the Nodes list that LoadFile fills and SaveFile writes.
        /// </summary>
        private DraftParser _parser;
    }
}
