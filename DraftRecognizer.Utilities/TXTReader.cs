/*
 * Loads a plain-text result file into a shared parser and writes text files beside a source file.
 * LoadFile reads line by line and tracks the current section from header lines. Each data line in
 * a section becomes a component, a coloured output segment or a graph node, added to the parser's
 * lists. Bad lines add a message to Errors and do not stop the load, so one call can report many
 * problems. The only state carried from line to line is the current section and a reused number
 * buffer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;


namespace DraftRecognizer.Utilities
{
  public class TXTReader
  {
    /// <summary>
    /// LoadFile adds to this list and never clears it, so messages from several loads accumulate.
    /// </summary>
    public List<string> Errors { get; private set; }
    /// <summary>
    /// Loaded items are appended to the parser's Components, OutputSegments and Nodes lists, after
    /// whatever they already hold.
    /// </summary>
    public TXTReader(DraftParser iStorage)
    {
      Errors = new List<string>();
      _parser = iStorage;
    }

    /// <summary>
    /// Every segment read from text gets thickness 1; only the colour chosen by the caller tells
    /// the sections apart.
    /// </summary>
    private DraftSegment CreateSegment(double iX1, double iY1, double iX2, double iY2, Color iColor)
    {
      return new DraftSegment(new Point(iX1, iY1), new Point(iX2, iY2), 1, iColor);
    }

    #region Open/Save File

    /// <summary>
    /// Upper bound of numbers per data line: at most three fields of two numbers each.
    /// </summary>
    private const int _maxValues = 6;
    #region Private Fields

    private DraftParser _parser;

    /// <summary>
    /// None means data lines are ignored; it holds before the first header and after any line
    /// starting with "Time".
    /// </summary>
    private enum eSection { None, Components, DashSegments, ParallelSegments, ZigzagSegments, Nodes }

    #endregion // Private Fields

    /// <summary>
    /// A missing or empty file adds one message and loads nothing; otherwise every line is handled
    /// in order.
    /// </summary>
    public void LoadFile(string iFileName)
    {
      if (!File.Exists(iFileName))
      {
        Errors.Add("File not found: " + iFileName);
        return;
      }

      var shortName = Path.GetFileName(iFileName);
      string[] cLines = File.ReadAllLines(iFileName);
      if (cLines.Length == 0)
      {
        Errors.Add("Empty file: " + shortName);
        return;
      }

      eSection currentSection = eSection.None;
      // One buffer for the whole file, cleared for each data line, so a number a line does not
      // give reads as 0.
      double[] values = new double[_maxValues];

      for (int line = 0; line < cLines.Length; line++)
      {
        // A header must match the whole line exactly, with no surrounding spaces, or it is not
        // recognised as a header.
        if (cLines[line] == "Components:")
          currentSection = eSection.Components;
        else if (cLines[line] == "Segments (dash lines):")
          currentSection = eSection.DashSegments;
        else if (cLines[line] == "Segments (parallel lines):")
          currentSection = eSection.ParallelSegments;
        else if (cLines[line] == "Segments (zigzag lines):")
          currentSection = eSection.ZigzagSegments;
        else if (cLines[line] == "Nodes:")
          currentSection = eSection.Nodes;
        else if (cLines[line].StartsWith("Time", StringComparison.Ordinal))
          currentSection = eSection.None;
        else if (currentSection != eSection.None)
        {
          // Fields are split on ';'; a "<x,y>" field supplies two numbers and a bare field one,
          // filling the buffer left to right, so "<1,2>;<3,4>" gives 1, 2, 3, 4.
          string[] cValues = cLines[line].Trim().Split(';');
          // Segment and component sections need exactly two fields, while Nodes lines may have one
          // to three; a blank line splits into one empty field and so fails outside Nodes.
          if (cValues.Length != 2)
          {
            if (currentSection != eSection.Nodes)
            {
              Errors.Add("Line " + (line + 1) + ": Wrong format.");
              continue;
            }
            if (cValues.Length != 1 && cValues.Length != 2 && cValues.Length != 3)
            {
              Errors.Add("Line " + (line + 1) + ": Wrong format.");
              continue;
            }
          }

          int valueCounter = 0;
          Array.Clear(values, 0, values.Length);
          foreach (string cValue in cValues)
          {
            string cPoint = cValue.Trim();
            if (cPoint.StartsWith("<", StringComparison.Ordinal))
            {
              var XY = cPoint.Trim(new char[] { '<', '>', ' ' }).Split(',');
              if (XY.Length != 2)
              {
                Errors.Add("Line " + (line + 1) + ": Wrong format.");
                // A point without exactly one comma is skipped without moving the counter, so the
                // fields after it shift left into its slots.
                continue;
              }
              // The counter moves on even when parsing fails, past both slots when the first fails,
              // so a bad number keeps its slot and later fields keep their positions.
              if (Double.TryParse(XY[0],
                  NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                  NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint |
                  NumberStyles.AllowThousands | NumberStyles.AllowExponent,
                  CultureInfo.InvariantCulture.NumberFormat, out values[valueCounter++]))
              {
                if (Double.TryParse(XY[1],
                    NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                    NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint |
                    NumberStyles.AllowThousands | NumberStyles.AllowExponent,
                    CultureInfo.InvariantCulture.NumberFormat, out values[valueCounter++]))
                  continue;
              }
              else
                valueCounter++;
              Errors.Add("Line " + (line + 1) + ": Wrong format; not a number.");
            }
            else
            {
              // Angle brackets are trimmed here as well, so a field such as "<5>" reads as 5.
              if (!Double.TryParse(cPoint.Trim(new char[] { '<', '>', ' ' }),
                                   NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                                   NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint |
                                   NumberStyles.AllowThousands | NumberStyles.AllowExponent,
                                   NumberFormatInfo.InvariantInfo, out values[valueCounter++]))
                Errors.Add("Line " + (line + 1) + ": Wrong format; not a number.");
            }
          }

          // The line is stored even when some numbers failed, since a failed TryParse leaves its
          // slot at 0.
          switch (currentSection)
          {
            case eSection.Components:
              DraftComponent component = new DraftComponent();
              // A line "<x1,y1>;<x2,y2>" yields two vertical segments from y1 to y2, one at x1 and
              // one at x2; "<0,0>;<4,2>" gives (0,0)-(0,2) and (4,0)-(4,2).
              component.AddSegment(CreateSegment(values[0], values[1], values[0], values[3], Colors.LightGray));
              component.AddSegment(CreateSegment(values[2], values[1], values[2], values[3], Colors.LightGray));
              _parser.Components.Add(component);
              break;
            case eSection.DashSegments:
              _parser.OutputSegments.Add(CreateSegment(values[0], values[1], values[2], values[3], Colors.Blue));
              break;
            case eSection.ParallelSegments:
              _parser.OutputSegments.Add(CreateSegment(values[0], values[1], values[2], values[3], Colors.Green));
              break;
            case eSection.ZigzagSegments:
              _parser.OutputSegments.Add(CreateSegment(values[0], values[1], values[2], values[3], Colors.Red));
              break;
            case eSection.Nodes:
              GraphNode node = new GraphNode(new Point(values[0], values[1]));
              // The third number is a ray count compared as a double, so 2.5 adds three
              // placeholder rays; "<10,20>;3;0.5" gives a node at (10,20) with three rays and
              // probability 0.5.
              for (int i = 0; i < values[2]; i++)
                node.Rays.Add(0);
              node.Probability = values[3];
              _parser.Nodes.Add(node);
              break;
            default: break;
          }
        }
      }
    }

    /// <summary>
    /// The output path is the source path without its extension plus the postfix and ".txt", so
    /// "dir/plan.xps" with ".nodes" gives "dir/plan.nodes.txt"; deleting first makes the append
    /// leave only the builder's text.
    /// </summary>
    public static void SaveFile(string iFileName, string iPostfix, StringBuilder iBuilder)
    {
      string writeFileName = Path.Combine(Path.GetDirectoryName(iFileName), Path.GetFileNameWithoutExtension(iFileName)) +
                             iPostfix + ".txt";
      if (File.Exists(writeFileName))
        File.Delete(writeFileName);
      File.AppendAllText(writeFileName, iBuilder.ToString());
    }
    #endregion
  }
}
