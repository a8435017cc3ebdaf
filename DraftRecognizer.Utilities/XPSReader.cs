/*
 * Reads a one-page XPS drawing into the shared parser and writes segment lists back out as XPS
 * pages or PNG. LoadFile walks the page's element tree, multiplying transforms down through nested
 * canvases, and turns paths into input segments and glyph runs into texts before calling TakeInput
 * once. Writing goes through the package, document and writer fields: OpenXPSDocument creates
 * them, SaveXPSPage adds a page, and CloseXPSDocument commits and releases them, in that order.
 * SaveFileXPS runs all three for one file, and the coloured and per-thickness savers build segment
 * lists and pass them to it. Dispose releases whatever writing state is still open.
 */
using System;
using System.Globalization;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Xps.Packaging;
using System.IO.Packaging;
using System.Xml;


namespace DraftRecognizer.Utilities
{
  public class XPSReader : IDisposable
  {
    public const string XPS_EXT = ".xps";

    /// <summary>
    /// Receives the page size, tolerance, input segments and texts on load, and supplies the output
    /// segments, components, notes and page size on save.
    /// </summary>
    private DraftParser _parser;

    public List<string> Errors { get; private set; }
    /// <summary>
    /// Limit in bytes, set to 3,000,000 by the constructor; LoadFile rejects larger files before
    /// opening them.
    /// </summary>
    public int MaxFileSize;

    public XPSReader(DraftParser iStorage)
    {
      _parser = iStorage;

      Errors = new List<string>();
      MaxFileSize = 3000000;
    }

    #region IDisposable Members

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Unlike CloseXPSDocument, this closes the document and package without committing the
    /// writers; it only drops its references to them.
    /// </summary>
    protected virtual void Dispose(bool iDisposing)
    {
      if (iDisposing)
      {
        if (_xpsDocument != null)
          _xpsDocument.Close();
        if (_xpsPackage != null)
          _xpsPackage.Close();
        _xpsPackage = null;
        if (_xpsUri != null)
          PackageStore.RemovePackage(_xpsUri);
        _xpsUri = null;
        _xpsDocument = null;
        _xpsSeqWriter = null;
        _xpsDocWriter = null;
        if (_xpsResources != null)
          _xpsResources.Clear();
        _xpsResources = null;
      }
    }
    #endregion
    /// <summary>
    /// The drawing must hold exactly one document of exactly one page; any other shape, or any
    /// exception, adds one message to Errors and stops the load.
    /// </summary>
    public void LoadFile(string iFileName)
    {
      if (!File.Exists(iFileName))
      {
        Errors.Add(String.Format("Draft {0} is not found.", iFileName));
        return;
      }
      FileInfo info = new FileInfo(iFileName);
      if (info.Length > MaxFileSize)
      {
        Errors.Add(String.Format("Too big draft file {0}.", iFileName));
        return;
      }
      try
      {
        using (XpsDocument document = new XpsDocument(iFileName, FileAccess.Read))
        {
          var seq = document.GetFixedDocumentSequence();
          if (seq == null)
          {
            Errors.Add("FixedDocumentSequence is null");
            return;
          }
          if (seq.References.Count != 1)
          {
            Errors.Add("Multi-parts document.");
            return;
          }
          var fixedDocument = seq.References[0].GetDocument(false);
          if (fixedDocument == null)
          {
            Errors.Add("FixedDocument = null.");
            return;
          }
          if (fixedDocument.Pages.Count != 1)
          {
            Errors.Add("Multi-pages document.");
            return;
          }
          var fixedPage = fixedDocument.Pages[0].GetPageRoot(false);
          if (fixedPage == null)
          {
            Errors.Add("FixedPage = null.");
            return;
          }
          _parser.SetSize(fixedPage.Width, fixedPage.Height);
          // The tolerance is given the smaller page side, so an 800 by 600 page passes 600.
          _parser.SetTolerance(Math.Min(fixedPage.Width, fixedPage.Height));

          // Top-level elements start from the identity matrix; nested canvases add their own
          // transforms on the way down.
          foreach(UIElement element in fixedPage.Children)
            ProcessUIElement(element, Transform.Identity.Value);

          // TakeInput runs once, after every segment and text of the page has been added.
          _parser.TakeInput();
          fixedPage.UpdateLayout();
        }
      }
      catch (Exception ex)
      {
        Errors.Add(ex.Message);
      }
      finally
      {
        // Runs on every exit from the try block, including the early returns inside the using
        // block.
        Dispatcher.ExitAllFrames();
      }

      // Force garbage GC
      for (int i = 0; i < GC.MaxGeneration; ++i)
      {
        GC.Collect(i, GCCollectionMode.Default);
      }
    }

    /// <summary>
    /// Paths and glyph runs become parser data and canvases are entered recursively; any other
    /// element type is ignored along with its children.
    /// </summary>
    private void ProcessUIElement(UIElement iElement, Matrix iExtTr)
    {
      var path = iElement as System.Windows.Shapes.Path;
      if (path != null)
      {
        AddPath(path, iExtTr);
        return;
      }
      var text = iElement as Glyphs;
      if (text != null)
      {
        AddText(text, iExtTr);
        return;
      }
      var canvas = iElement as Canvas;
      if (canvas != null)
      {
        AddArea(canvas, iExtTr);
        return;
      }
     }

    private void AddArea(Canvas iArea, Matrix iTr)
    {
      // With row-vector matrices the canvas's own transform is applied first and the accumulated
      // outer transform after it.
      Matrix fullTransform = iArea.RenderTransform.Value * iTr;

      foreach(UIElement element in iArea.Children)
        ProcessUIElement(element, fullTransform);
    }

    /// <summary>
    /// The text is given three corners of its alignment box: the origin, the origin moved by the
    /// box width, and the origin moved by both width and height. Each corner goes through the
    /// glyphs' own RenderTransform and then the accumulated matrix.
    /// </summary>
    private void AddText(Glyphs iText, Matrix iTr)
    {
      double x = iText.OriginX;
      double y = iText.OriginY;
      var renderTransform = iText.RenderTransform;
      var origin = iText.RenderTransformOrigin;
      Rect rect = iText.ToGlyphRun().ComputeAlignmentBox();
      rect.Offset(x, y);
      var text = new DraftText(iTr.Transform(renderTransform.Transform(new Point(x, y))),
                               iTr.Transform(renderTransform.Transform(new Point(x + rect.Width, y))),
                               iTr.Transform(renderTransform.Transform(new Point(x + rect.Width, y + rect.Height))),
                               iText.Indices);
      _parser.Texts.Add(text);
    }

    private void AddPath(System.Windows.Shapes.Path iPath, Matrix iTr)
    {
      int nSegments = 0, nHorizontal = 0, nVertical = 0;
      var brush1 = iPath.Stroke as SolidColorBrush;
      var brush2 = iPath.Fill as SolidColorBrush;

      // The colour comes from a solid stroke, else a solid fill, else black; white paths are
      // skipped and add no segments.
      var color = Colors.Black;
      if (brush1 != null)
        color = brush1.Color;
      else if (brush2 != null)
        color = brush2.Color;

      if (color == Colors.White)
        return;
      // Flattening turns curves into straight pieces, so only line and polyline segments need
      // handling below.
      PathGeometry geom = iPath.Data.GetFlattenedPathGeometry();
      if (geom == null)
        return;
      // The path's own transform is applied first, then the accumulated transform of its canvases.
      Matrix fullTransform = iPath.RenderTransform.Value * iTr;

      foreach (var fig in geom.Figures)
      {
        // Each segment starts where the previous one ended, the first at the figure start.
        Point prev = fig.StartPoint;
        // Segment kinds other than line and polyline are skipped and do not move prev.
        foreach (var seg in fig.Segments)
        {
          var lineTo = seg as LineSegment;
          if (lineTo != null)
          {
            AddSegment(prev, lineTo.Point, iPath.StrokeThickness,
                       fullTransform, color, ref nHorizontal, ref nVertical);
            nSegments++;
            prev = lineTo.Point;
          }
          else
          {
            var polylineTo = seg as PolyLineSegment;
            if (polylineTo != null)
            {
              foreach (Point p in polylineTo.Points)
              {
                AddSegment(prev, p, iPath.StrokeThickness, fullTransform, color, ref nHorizontal, ref nVertical);
                nSegments++;
                prev = p;
              }
            }
          }
        }
      }
      //if mostly horizontal and vertical segments - no check
      if (nSegments == 0 || (nHorizontal + nVertical) / (double)nSegments > 0.5)
        return; 
      //report curves with many segments over a large area, or with very many segments
      if ((nSegments >= 100 && geom.Bounds.Width * geom.Bounds.Height / (_parser.Size.Width * _parser.Size.Height) > 0.1) ||
          nSegments >= 500)
      {
        Point cornerTR = geom.Bounds.BottomLeft;
        Point cornerBL = geom.Bounds.TopRight;
        cornerTR = fullTransform.Transform(cornerTR);
        cornerBL = fullTransform.Transform(cornerBL);
        // Two opposite corners of the bounds are transformed to page coordinates for the message;
        // arguments 0 to 3 are their coordinates, 4 the segment count and 5 the area ratio.
        Errors.Add(String.Format("Too big curve. Area: {5}. Segments: {4}. Box: <{0}, {1}> - <{2}, {3}>. ",
                                 cornerTR.X, cornerTR.Y,
                                 cornerBL.X, cornerBL.Y,
                                 nSegments, 
                                 geom.Bounds.Width * geom.Bounds.Height / (_parser.Size.Width * _parser.Size.Height)));

      }
    }

    /// <summary>
    /// Both endpoints are transformed before the segment reaches the parser, and the counters use
    /// the segment's own flags; horizontal is checked first, so a segment with both flags counts
    /// once, as horizontal.
    /// </summary>
    private void AddSegment(Point iP0, Point iP1, double iThickness, Matrix iTrans, Color iColor, 
                            ref int oHrs, ref int oVrt)
    {
      DraftSegment segment = null;
        segment = new DraftSegment(iTrans.Transform(iP0), iTrans.Transform(iP1), iThickness, iColor);
        _parser.AddInputSegment(segment);
      if (segment.IsHorizontal)
        oHrs++;
      else if (segment.IsVertical)
        oVrt++;
    }

    #region Save File

    public void SaveSegmentsToXPS(string iFileName)
    {
      SaveFileXPS(iFileName, ".lines", _parser.GetOutputSegments());
    }

    /// <summary>
    /// Groups use exact thickness values, one file per group, with the thickness formatted to two
    /// decimals: 0.5 gives the postfix ".lines(0.50)".
    /// </summary>
    public void SaveSegmentsToXPSByThickness(string iFileName)
    {
      var byThickness = _parser.GetOutputSegments().GroupBy(x => x.Thickness).ToList();
      foreach(var list in byThickness)
      {
        string postfix = ".lines(" + list.Key.ToString("F", CultureInfo.InvariantCulture) + ")";
        SaveFileXPS(iFileName, postfix, list.ToList());
      }
    }
    /// <summary>
    /// One file per component: true writes each component's output segments, false its input
    /// segments, with the index in the postfix, as in ".componentsOutput0".
    /// </summary>
    public void SaveComponentsToXPS(string iFileName, bool iMode)
    {
      for (int i = 0; i < _parser.Components.Count(); i++)
      {
        string postfix = ".components" + (iMode ? "Output" : "Input") + i;
        SaveFileXPS(iFileName, postfix,  iMode ? _parser.Components[i].OutputSegments : _parser.Components[i].Segments);
      }
    }

    /// <summary>
    /// An open document is closed first. An empty name creates an in-memory package registered in
    /// the package store under a fresh URI, so the document can be read back later; a name opens a
    /// package on that file. One sequence and one document writer are then created, and SaveXPSPage
    /// adds pages to that document.
    /// </summary>
    public void OpenXPSDocument(string iFileName)
    {
      if (_xpsPackage != null)
        CloseXPSDocument();

      if (String.IsNullOrEmpty(iFileName))
      {
        _xpsUri = new Uri(String.Format("memorystream://{0}.xps", Guid.NewGuid()));
        var stream = new MemoryStream(65536);
        _xpsPackage = Package.Open(stream, FileMode.Create);
        PackageStore.AddPackage(_xpsUri, _xpsPackage);
      }
      else
      {
        _xpsUri = null;
        _xpsPackage = Package.Open(iFileName);
      }
      _xpsDocument = new XpsDocument(_xpsPackage);
      if (_xpsUri != null)
        _xpsDocument.Uri = _xpsUri;

      _xpsSeqWriter = _xpsDocument.AddFixedDocumentSequence();
      _xpsDocWriter = _xpsSeqWriter.AddFixedDocument();
    }

    /// <summary>
    /// Writers are committed child first, the document writer before the sequence writer, then the
    /// document and package are closed. Clearing the resources makes the next document embed its
    /// font again.
    /// </summary>
    public void CloseXPSDocument()
    {
      if (_xpsDocWriter != null)
      {
        _xpsDocWriter.Commit();
        _xpsDocWriter = null;
      }
      if (_xpsSeqWriter != null)
      {
        _xpsSeqWriter.Commit();
        _xpsSeqWriter = null;
      }
      if (_xpsDocument != null)
      {
        _xpsDocument.Close();
        _xpsDocument = null;
      }
      if (_xpsPackage != null)
      {
        _xpsPackage.Close();
        _xpsPackage = null;
      }
      if (_xpsUri != null)
      {
        PackageStore.RemovePackage(_xpsUri);
        _xpsUri = null;
      }
      _xpsResources = null;
    }

    /// <summary>
    /// Does nothing unless a document is open. The font resources are added on the first page that
    /// has notes and reused by later pages of the same document.
    /// </summary>
    public void SaveXPSPage(List<DraftSegment> lstSegments)
    {
        if (_xpsDocWriter == null)
            return;

        IXpsFixedPageWriter fixedPageWriter = _xpsDocWriter.AddFixedPage();
        if(_parser.Notes.Count > 0 && _xpsResources == null)
          _xpsResources = AddPageResources(fixedPageWriter);

        XmlWriter ioWriter = fixedPageWriter.XmlWriter;
        ioWriter.WriteStartElement("FixedPage");
        ioWriter.WriteAttributeString("Width", _parser.Size.Width.ToString(CultureInfo.InvariantCulture));
        ioWriter.WriteAttributeString("Height", _parser.Size.Height.ToString(CultureInfo.InvariantCulture));
        ioWriter.WriteAttributeString("xmlns", "http://schemas.microsoft.com/xps/2005/06");
        ioWriter.WriteAttributeString("xml:lang", "en-US");
        WriteToFile(ioWriter, lstSegments);
        // Notes are written only when a font could be embedded for them.
        if (_parser.Notes.Count > 0 && _xpsResources.ContainsKey("XpsFont"))
          WriteToFile(ioWriter, _parser.Notes, _xpsResources);
        ioWriter.WriteRaw("\r\n");
        ioWriter.WriteEndElement();
        fixedPageWriter.Commit();
    }

    /// <summary>
    /// Needs an open document, since it reads _xpsDocument without a null check. It commits both
    /// writers, renders page 0 at 96 dpi and saves it as PNG.
    /// </summary>
    public void SaveXPSPageAsPNG(string iFileName)
    {
      if (_xpsDocWriter != null)
        _xpsDocWriter.Commit();
      if (_xpsSeqWriter != null)
        _xpsSeqWriter.Commit();


      DocumentPage page1 = _xpsDocument.GetFixedDocumentSequence().DocumentPaginator.GetPage(0);
      BitmapImage image1 = new BitmapImage();
      // Pixel size is the page size truncated, so a width of 816.4 gives 816 pixels.
      RenderTargetBitmap bmp = new RenderTargetBitmap((int)page1.Size.Width, (int)page1.Size.Height, 96, 96, PixelFormats.Default);

      bmp.Render(page1.Visual);
      // Create a PngBitmapEncoder to create the PNG
      PngBitmapEncoder encoder = new PngBitmapEncoder();

      // Add the image to the PngBitmapEncoder Frames
      encoder.Frames.Add(BitmapFrame.Create(bmp));

      // Create a FileStream to write to
      FileStream stream = new FileStream(iFileName, FileMode.Create, FileAccess.Write);

      // Save the PNG to a fileStream
      encoder.Save(stream);

      // Close the FileStream
      stream.Close();
    }

    /// <summary>
    /// The name is built as in the text writer; an existing file is deleted, so the package is
    /// created anew and holds one page of the given segments.
    /// </summary>
    public void SaveFileXPS(string iFileName, string iPostfix, List<DraftSegment> lstSegments)
    {
      string writeFileName = Path.Combine(Path.GetDirectoryName(iFileName), 
                                          Path.GetFileNameWithoutExtension(iFileName)) + iPostfix + ".xps";
      if (File.Exists(writeFileName))
        File.Delete(writeFileName);
      OpenXPSDocument(writeFileName);
      SaveXPSPage(lstSegments);
      CloseXPSDocument();
    }

    public void SaveColoredFileXPS(string iFileName, string iPostfix, List<List<DraftSegment>> lstSegments)
    {
      if (lstSegments.Count == 0)
        return;

      // step is the number of levels per colour channel, the cube root of the list count rounded
      // up, and delta spaces those levels between 0 and 192. For 10 lists, step is 3 and delta is
      // 96.
      int step = (int)Math.Ceiling(Math.Pow(lstSegments.Count, 1.0/3));
      int delta = step > 1 ? 192 / (step - 1) : 192;
      Color color = new Color {A = 255, R = 0, G = 0, B = 0};
      var colored = new List<DraftSegment>();
      // c is i times this multiplier, reduced by the list count; if the count were divisible by
      // 33391, every c would be 0, so the other multiplier is used then.
      int mod1 = lstSegments.Count % 33391 == 0 ? 35317 : 33391;
      for (int i = 0; i < lstSegments.Count; i++)
      {
        int c = mod1 * i % lstSegments.Count;
        // The digits of c in base step give R, G and B. For 10 lists, i = 1 gives c = 1 and red
        // 96, i = 2 gives red 192, and i = 3 gives c = 3 and green 96. A single list has step 1
        // and comes out black.
        color.R = (byte)(c % step * delta);
        color.G = (byte)(c / step % step * delta);
        color.B = (byte)(c / step / step % step * delta);
        for (int j = 0; j < lstSegments[i].Count; j++)
        {
          DraftSegment ds = lstSegments[i][j];
          // Each segment is copied with the list colour, and the input segments are not changed.
          // Color is a struct, so each copy keeps the value set for its list.
          DraftSegment newDS = new DraftSegment(ds.P0, ds.P1, ds.Thickness, color);
          colored.Add(newDS);
        }
      }
      SaveFileXPS(iFileName, iPostfix, colored);
    }

    /// <summary>
    /// Colours each component's input segments, one colour per component.
    /// </summary>
    public void SaveColoredFileXPS(string iFileName, string iPostfix, List<DraftComponent> iComponents)
    {
      var lstSegments = new List<List<DraftSegment>>();
      for (int i = 0; i < iComponents.Count; i++)
        lstSegments.Add(iComponents[i].Segments);
      SaveColoredFileXPS(iFileName, iPostfix, lstSegments);
    }

    /// <summary>
    /// Fonts are tried in order from the directory of the process's main module, and the first one
    /// that can be written is committed and kept. A failure moves on to the next name. If none
    /// works, the map stays empty and notes are left out of the page.
    /// </summary>
    private Dictionary<string, List<XpsResource>> AddPageResources(IXpsFixedPageWriter fixedPageWriter)
    {
      var resourceMap = new Dictionary<string, List<XpsResource>>();
      List<XpsResource> lstResources = new List<XpsResource>();
      string[] fonts = {"arial.ttf", "cour.ttf", "times.ttf"};
      string executablePath = Path.GetDirectoryName(Process.GetCurrentProcess().Modules[0].FileName);

      XpsFont font = null;
      foreach (string fontName in fonts)
      {
        try
        {
          if (lstResources.Count == 0)
          {
            font = fixedPageWriter.AddFont();
            // The font part's URI carries the GUID used to transform the font bytes as they are
            // written.
            WriteObfuscatedStream(font.Uri.ToString(), font.GetStream(), Path.Combine(executablePath, fontName));
          }
          else
          {
            font = fixedPageWriter.AddFont(false);
            WriteToStream(font.GetStream(), fontName);
          }
        }
        catch (Exception)
        {
          font = null;
        }
        if (font != null)
        {
          font.Commit();
          lstResources.Add(font);
          break;
        }
      }
      if (lstResources.Count > 0)
        resourceMap.Add("XpsFont", lstResources);

      return resourceMap;
    }

    /// <summary>
    /// The GUID is read from the URI's last segment between the last '/' and the last '.'; an
    /// invalid GUID throws, which AddPageResources catches. Its 16 bytes, taken in the order of its
    /// "N" text, are XORed in reverse over the first 32 bytes of the font file, and the rest of the
    /// file is copied unchanged.
    /// </summary>
    private void WriteObfuscatedStream(string resourceName, Stream stream, string resource)
    {
      int streamBufferSize = 4 * 1024;
      const int HALFBYTES = 16;      //bytes of a guid
      const int FONTOBFUSCATIONLENGTH = 32;

      // extract guid from resourceName
      int startIndex = resourceName.LastIndexOf('/') + 1;
      int count = resourceName.LastIndexOf('.') - startIndex;
      resourceName = resourceName.Substring(startIndex, count);
      Guid guid = new Guid(resourceName);

      // get the guid bytes; reuse resourceName for reading them
      resourceName = guid.ToString("N");
      byte[] buffer = new byte[HALFBYTES];
      for (int i = 0; i < buffer.Length; i++)
        buffer[i] = Convert.ToByte(resourceName.Substring(i * 2, 2), 16);

      using (FileStream fileStream = new FileStream(resource, FileMode.Open, FileAccess.Read))
      {

        //read and XOR first 32/FONTOBFUSCATIONLENGTH bytes
        byte[] temp = new byte[FONTOBFUSCATIONLENGTH];
        fileStream.Read(temp, 0, FONTOBFUSCATIONLENGTH);
        for (int i = 0; i < FONTOBFUSCATIONLENGTH; i++)
          temp[i] ^= buffer[HALFBYTES - (i % HALFBYTES) - 1];

        //write the obsfucated bytes
        stream.Write(temp, 0, FONTOBFUSCATIONLENGTH);

        //write the rest of the file
        temp = new byte[streamBufferSize];
        int bytesRead = 0;
        while ((bytesRead = fileStream.Read(temp, 0, streamBufferSize)) > 0)
          stream.Write(temp, 0, bytesRead);
      }
    }

    /// <summary>
    /// Copies the file into the stream unchanged, 4 KB at a time.
    /// </summary>
    private void WriteToStream(Stream stream, string resource)
    {
      byte[] buffer = new byte[1024 * 4];
      int read = 0;
      using (var fileStream = new FileStream(resource, FileMode.Open, FileAccess.Read))
      {

        while ((read = fileStream.Read(buffer, 0, 1024 * 4)) > 0)
          stream.Write(buffer, 0, read);
      }
    }

    /// <summary>
    /// Each segment becomes one Path element: a move and a line with coordinates to two decimals, a
    /// stroke from the colour's text form, and the segment's thickness.
    /// </summary>
    private void WriteToFile(XmlWriter ioWriter, List<DraftSegment> iSegments)
    {
      for (int i = 0; i < iSegments.Count; i++)
      {
        ioWriter.WriteRaw("\r\n");
        ioWriter.WriteStartElement("Path");
        ioWriter.WriteAttributeString("Data", string.Format("F1 M {0},{1} L {2},{3}", 
                      iSegments[i].P0.X.ToString("F", CultureInfo.InvariantCulture),
                      iSegments[i].P0.Y.ToString("F", CultureInfo.InvariantCulture), 
                      iSegments[i].P1.X.ToString("F", CultureInfo.InvariantCulture),
                      iSegments[i].P1.Y.ToString("F", CultureInfo.InvariantCulture)));
        ioWriter.WriteAttributeString("Stroke", (iSegments[i].Color).ToString());
        ioWriter.WriteAttributeString("StrokeThickness", (iSegments[i].Thickness).ToString("F", CultureInfo.InvariantCulture));
        ioWriter.WriteEndElement();
      }
    }

    /// <summary>
    /// Every note refers to the first embedded font, whatever font its glyphs had, and keeps its
    /// fill, size, style, origin and text.
    /// </summary>
    private void WriteToFile(XmlWriter ioWriter, List<Glyphs> iNotes, Dictionary<string, List<XpsResource>> iResources)
    {
      var xpsFontList = iResources["XpsFont"];
      foreach (Glyphs note in iNotes)
      {
        ioWriter.WriteRaw("\r\n");
        ioWriter.WriteStartElement("Glyphs");
        ioWriter.WriteAttributeString("Fill", note.Fill.ToString());
        ioWriter.WriteAttributeString("FontUri", xpsFontList[0].Uri.ToString());
        ioWriter.WriteAttributeString("FontRenderingEmSize", note.FontRenderingEmSize.ToString(CultureInfo.InvariantCulture));
        ioWriter.WriteAttributeString("StyleSimulations", (note.StyleSimulations).ToString());
        ioWriter.WriteAttributeString("OriginX", (note.OriginX).ToString("F", CultureInfo.InvariantCulture));
        ioWriter.WriteAttributeString("OriginY", (note.OriginY).ToString("F", CultureInfo.InvariantCulture));
        ioWriter.WriteAttributeString("UnicodeString", note.UnicodeString);
        ioWriter.WriteEndElement();
      }
    }
    #endregion

    #region Private Fields

    /// <summary>
    /// Writing state shared by OpenXPSDocument, SaveXPSPage, SaveXPSPageAsPNG and CloseXPSDocument;
    /// it is set between Open and Close and null otherwise.
    /// </summary>
    private Package _xpsPackage;
    /// <summary>
    /// Set only for an in-memory package, and removed from the package store when the document
    /// closes.
    /// </summary>
    private Uri _xpsUri;
    private XpsDocument _xpsDocument;
    private IXpsFixedDocumentSequenceWriter _xpsSeqWriter;
    private IXpsFixedDocumentWriter _xpsDocWriter;
    /// <summary>
    /// Created on the first page with notes and kept until the document closes.
    /// </summary>
    private Dictionary<string, List<XpsResource>> _xpsResources;
  
    #endregion // Private Fields
  }
}
