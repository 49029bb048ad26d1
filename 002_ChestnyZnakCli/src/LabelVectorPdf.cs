/*
 * Renders each label to a WPF visual and walks its visual and drawing trees, turning geometry,
 * glyph runs and bitmaps into a hand-built PDF whose page size matches the label. Save writes
 * through a temporary file and moves it into place at the end. While pages are written, object ids
 * are reserved on demand and the byte offset of each object is recorded as it is written. Fonts
 * and images are collected across all pages and written once after the last page, into a single
 * resource dictionary that every page shares. The cross-reference table is built from those
 * offsets.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ChestnyZnakCli;

/// <summary>Writes a 1:1 paginated vector PDF from the recorded WPF label visual; depends only on BCL.</summary>
internal sealed class LabelVectorPdf
{
    /// <summary>
    /// Multiplier from WPF device-independent units (1/96 inch) to PDF points (1/72 inch), since
    /// 72/96 = 0.75.
    /// </summary>
    private const double PtPerDip = 0.75;
    private readonly Stream _file;

    /// <summary>
    /// Rounds to four decimals and drops trailing zeros with invariant culture so PDF numbers never
    /// get a comma; for example 2.0 gives "2" and 0.50196 gives "0.502".
    /// </summary>
    private static string Num(double v) => Math.Round(v, 4).ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Byte offset of each object, indexed by object id; slot 0 stands for the free entry at the
    /// head of the xref table.
    /// </summary>
    private readonly List<long> _offsets = [0];
    private int _nextId = 1;
    /// <summary>
    /// One embedded font per typeface, shared by all pages and filled in as glyphs are met.
    /// </summary>
    private readonly Dictionary<GlyphTypeface, FontEntry> _fonts = [];
    /// <summary>
    /// Each image occurrence gets its own id here, and the bitmap is held until it is written after
    /// all pages.
    /// </summary>
    private readonly List<(int Id, BitmapSource Bitmap)> _images = [];

    private LabelVectorPdf(Stream file) => _file = file;

    public static void Save(string path, IReadOnlyList<LabelCodeItem> items, LabelLayoutSettings layout,
        Action<int>? progress, CancellationToken cancellationToken)
    {
        // The random suffix lets CreateNew fail rather than reuse a leftover file, and the target
        // is only replaced once the whole document has been written.
        var temporaryPath = path + ".tmp-" + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write,
                       FileShare.None, bufferSize: 1 << 16))
                new LabelVectorPdf(stream).Write(items, layout, progress, cancellationToken);
            // A cancel that arrives after the last write still stops the move, so the target file
            // keeps its old content.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // Runs when writing or moving throws, and removes the partial temporary file.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// Every reserved id must later be written through Begin, because the xref lists every slot up
    /// to the highest id as an object in use.
    /// </summary>
    private int Reserve() => _nextId++;

    private void Raw(string text)
    {
        // Latin-1 maps each char to one byte, so the high characters in the header come out as
        // single bytes.
        var bytes = Encoding.Latin1.GetBytes(text);
        _file.Write(bytes, 0, bytes.Length);
    }

    private void Begin(int id)
    {
        while (_offsets.Count <= id) _offsets.Add(0);
        _offsets[id] = _file.Position;
        Raw($"{id} 0 obj\n");
    }

    private void Obj(int id, string body)
    {
        Begin(id);
        Raw(body + "\nendobj\n");
    }

    private void Stream(int id, string dict, byte[] data, bool compress = true)
    {
        if (compress)
        {
            using var memory = new MemoryStream();
            // The zlib stream must be disposed before ToArray, so its final block is flushed; the
            // zlib framing is what FlateDecode expects.
            using (var zip = new ZLibStream(memory, CompressionLevel.Fastest, leaveOpen: true))
                zip.Write(data);
            data = memory.ToArray();
            dict += " /Filter /FlateDecode";
        }

        Begin(id);
        // The Length value is the byte count after compression, taken from the data actually
        // written.
        Raw($"<< {dict} /Length {data.Length} >>\nstream\n");
        _file.Write(data, 0, data.Length);
        Raw("\nendstream\n");
    }

    private void Write(IReadOnlyList<LabelCodeItem> items, LabelLayoutSettings layout,
        Action<int>? progress, CancellationToken cancellationToken)
    {
        // The comment line with high bytes follows the usual PDF convention of marking the file as
        // binary.
        Raw("%PDF-1.7\n%\u00e2\u00e3\u00cf\u00d3\n");
        var catalogId = Reserve();
        var pagesId = Reserve();
        // Despite the name, this is in WPF units; for example 50 mm gives 188.976, and after
        // PtPerDip that is 141.73 points.
        var widthPoints = layout.WidthMm * 96d / 25.4;
        var heightPoints = layout.HeightMm * 96d / 25.4;
        var width = Num(widthPoints * PtPerDip);
        var height = Num(heightPoints * PtPerDip);
        var pageIds = new List<int>();
        // Reserved before the loop so every page can point at the shared resource dictionary,
        // whose contents are only known after the last page.
        var resourcesId = Reserve();
        for (var index = 0; index < items.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var visual = LabelVisualFactory.Create(items[index], layout, 1d, false);
            var size = new Size(widthPoints, heightPoints);
            // Layout must be complete before the tree is walked, otherwise offsets and sizes read
            // there would be zero.
            visual.Measure(size);
            visual.Arrange(new Rect(size));
            visual.UpdateLayout();

            var sb = new StringBuilder();
            // DIP Y-down to PDF points Y-up: scale + downward Y offset in one operator.
            sb.Append(
                $"{Num(PtPerDip)} 0 0 {Num(-PtPerDip)} 0 {height} cm\n0 0 {Num(widthPoints)} {Num(heightPoints)} re W n\n");
            EmitVisual(visual, Matrix.Identity, sb);
            var pageId = Reserve();
            var contentId = Reserve();
            pageIds.Add(pageId);
            Obj(pageId,
                $"<< /Type /Page /Parent {pagesId} 0 R /MediaBox [0 0 {width} {height}] " +
                $"/Resources {resourcesId} 0 R /Contents {contentId} 0 R >>");
            var contentBytes = Encoding.ASCII.GetBytes(sb.ToString());
            // The page object is written before its content stream; order in the file does not
            // matter because the xref records each offset.
            Stream(contentId, "", contentBytes);
            progress?.Invoke(index + 1);
        }

        // Fonts and images are written after the loop because their glyph sets and bitmaps gather
        // across all pages.
        var fonts = new StringBuilder();
        foreach (var (typeface, font) in _fonts)
        {
            WriteFont(typeface, font);
            fonts.Append($"/{font.Name} {font.Id} 0 R ");
        }

        var images = new StringBuilder();
        foreach (var (id, bitmap) in _images)
        {
            cancellationToken.ThrowIfCancellationRequested();
            WriteImage(id, bitmap);
            images.Append($"/Im{id} {id} 0 R ");
        }

        Obj(resourcesId, $"<< /Font << {fonts}>> /XObject << {images}>> >>");
        Obj(pagesId, $"<< /Type /Pages /Count {pageIds.Count} /Kids [{string.Join(" ", pageIds.Select(id => $"{id} 0 R"))}] >>");
        Obj(catalogId, $"<< /Type /Catalog /Pages {pagesId} 0 R >>");

        // The xref needs 20-byte entries, so offsets are zero-padded to ten digits and listed in
        // id order.
        var startXref = _file.Position;
        Raw($"xref\n0 {_offsets.Count}\n0000000000 65535 f \n");
        foreach (var offset in _offsets.Skip(1)) Raw(offset.ToString("0000000000", CultureInfo.InvariantCulture) + " 00000 n \n");
        Raw($"trailer\n<< /Size {_offsets.Count} /Root {catalogId} 0 R >>\nstartxref\n{startXref}\n%%EOF\n");
    }

    private void EmitVisual(Visual visual, Matrix parent, StringBuilder sb)
    {
        // Builds the matrix from this visual's space to page space: its own transform first, then
        // its offset within the parent, then the parent's accumulated matrix.
        var matrix = VisualTreeHelper.GetTransform(visual)?.Value ?? Matrix.Identity;
        var offset = VisualTreeHelper.GetOffset(visual);
        matrix.Translate(offset.X, offset.Y);
        matrix.Append(parent);
        var clipping = false;
        var clip = VisualTreeHelper.GetClip(visual);
        // The clip is set up inside q/Q so it ends with this visual and its children; a clip with
        // empty bounds is not emitted.
        if (clip is { Bounds.IsEmpty: false })
        {
            sb.Append("q\n");
            clipping = true;
            AppendPath(clip, matrix, sb);
            sb.Append(" W n\n");
        }

        if (VisualTreeHelper.GetDrawing(visual) is { } drawing) EmitDrawing(drawing, matrix, sb);
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(visual); index++)
            if (VisualTreeHelper.GetChild(visual, index) is Visual child) EmitVisual(child, matrix, sb);
        if (clipping) sb.Append("\nQ\n");
    }

    /// <summary>
    /// Only solid brushes, glyph runs and bitmap images are converted; any other drawing or brush
    /// type is left out of the PDF.
    /// </summary>
    private void EmitDrawing(Drawing drawing, Matrix m, StringBuilder sb)
    {
        switch (drawing)
        {
            case DrawingGroup group:
                // The group's own transform is applied before the inherited one, so its children
                // and clip share one matrix.
                var groupMatrix = group.Transform?.Value ?? Matrix.Identity;
                groupMatrix.Append(m);
                var clipped = group.ClipGeometry is not null;
                if (clipped)
                {
                    sb.Append("q\n");
                    AppendPath(group.ClipGeometry!, groupMatrix, sb);
                    sb.Append(" W n\n");
                }

                foreach (var child in group.Children) EmitDrawing(child, groupMatrix, sb);
                if (clipped) sb.Append("\nQ\n");
                break;
            case GeometryDrawing geometry when geometry.Geometry is not null:
                // Fully transparent fills and strokes are skipped; any nonzero alpha is drawn as
                // opaque.
                var fill = geometry.Brush is SolidColorBrush fillBrush && fillBrush.Color.A > 0;
                var stroke = geometry.Pen?.Brush is SolidColorBrush strokeBrush &&
                    strokeBrush.Color.A > 0 && geometry.Pen.Thickness > 0;
                if (!fill && !stroke) break;
                sb.Append("q\n");
                if (fill) sb.Append(Color(((SolidColorBrush)geometry.Brush!).Color, false));
                if (stroke)
                {
                    sb.Append(Color(((SolidColorBrush)geometry.Pen!.Brush!).Color, true));
                    // The pen width is scaled by the square root of the determinant; for a uniform
                    // scale of 2 the determinant is 4 and the width doubles.
                    sb.Append($"{Num(geometry.Pen.Thickness * Scale(m))} w ");
                }

                AppendPath(geometry.Geometry, m, sb);
                var evenOdd = geometry.Geometry is PathGeometry { FillRule: FillRule.EvenOdd }
                           or StreamGeometry { FillRule: FillRule.EvenOdd }
                           or GeometryGroup { FillRule: FillRule.EvenOdd };
                // Chooses B/B* for fill and stroke, f/f* for fill only and S for stroke only, with
                // the starred forms used for even-odd fill rules.
                sb.Append(fill && stroke ? (evenOdd ? " B*" : " B") : fill ? (evenOdd ? " f*" : " f") : " S");
                sb.Append("\nQ\n");
                break;
            case GlyphRunDrawing { GlyphRun: { } run } glyphRunDrawing:
                EmitGlyphRun(run, glyphRunDrawing.ForegroundBrush as SolidColorBrush, m, sb);
                break;
            case ImageDrawing { ImageSource: BitmapSource bitmap } image:
                var id = Reserve();
                _images.Add((id, bitmap));
                var rect = image.Rect;
                // WPF ImageDrawing.Rect is top-left Y-down; PDF images are bottom-left 1x1 unit squares.
                var matrix = new Matrix(rect.Width, 0, 0, -rect.Height, rect.X, rect.Y + rect.Height);
                matrix.Append(m);
                sb.Append($"q\n{Num(matrix.M11)} {Num(matrix.M12)} {Num(matrix.M21)} {Num(matrix.M22)} {Num(matrix.OffsetX)} {Num(matrix.OffsetY)} cm\n/Im{id} Do\nQ\n");
                break;
        }
    }

    /// <summary>
    /// Geometric mean of the matrix's scale factors, used where one length has to stand for a
    /// transformed size.
    /// </summary>
    private static double Scale(Matrix m) => Math.Sqrt(Math.Abs(m.Determinant));

    /// <summary>
    /// Equal channels are written as a gray level with g/G, for example (128,128,128) becomes
    /// "0.502 g"; other colors use rg/RG.
    /// </summary>
    private static string Color(System.Windows.Media.Color c, bool stroke) =>
        c.R == c.G && c.G == c.B
            ? $"{Num(c.R / 255d)} {(stroke ? "G" : "g")}\n"
            : $"{Num(c.R / 255d)} {Num(c.G / 255d)} {Num(c.B / 255d)} {(stroke ? "RG" : "rg")}\n";

    private static void AppendPath(Geometry geometry, Matrix m, StringBuilder sb)
    {
        // A plain rectangle under a matrix without rotation or skew stays axis-aligned, so it can
        // be emitted as one re operator.
        if (geometry is RectangleGeometry rectangle && rectangle.RadiusX == 0 && rectangle.RadiusY == 0 &&
            geometry.Transform is null && m.M12 == 0 && m.M21 == 0)
        {
            var rect = rectangle.Rect;
            var topLeft = m.Transform(rect.TopLeft);
            var bottomRight = m.Transform(rect.BottomRight);
            // Min and Abs are needed because the matrix may flip an axis, which swaps which corner
            // ends up lower.
            sb.Append($"{Num(Math.Min(topLeft.X, bottomRight.X))} {Num(Math.Min(topLeft.Y, bottomRight.Y))} {Num(Math.Abs(bottomRight.X - topLeft.X))} {Num(Math.Abs(bottomRight.Y - topLeft.Y))} re");
            return;
        }

        // Curves are flattened to line segments within 0.05 units in the geometry's own
        // coordinates, so only line and polyline segments remain to be handled.
        var path = geometry.GetFlattenedPathGeometry(0.05, ToleranceType.Absolute);
        var m2 = path.Transform?.Value ?? Matrix.Identity;
        m2.Append(m);
        foreach (var figure in path.Figures)
        {
            var p = m2.Transform(figure.StartPoint);
            sb.Append($"{Num(p.X)} {Num(p.Y)} m ");
            foreach (var segment in figure.Segments)
            {
                var points = segment is LineSegment line
                    ? [line.Point]
                    : segment is PolyLineSegment poly
                        ? (IEnumerable<Point>)poly.Points
                        : [];
                foreach (var source in points)
                {
                    var p2 = m2.Transform(source);
                    sb.Append($"{Num(p2.X)} {Num(p2.Y)} l ");
                }
            }

            // Open figures are left open, so only closed figures get a closing edge when stroked.
            if (figure.IsClosed) sb.Append("h ");
        }
    }

    private void EmitGlyphRun(GlyphRun run, SolidColorBrush? brush, Matrix m, StringBuilder sb)
    {
        var typeface = run.GlyphTypeface;
        if (!_fonts.TryGetValue(typeface, out var font))
        {
            // The name is computed before the entry is added, so the first typeface becomes F1 and
            // the next F2.
            _fonts[typeface] = font = new FontEntry { Id = Reserve(), Name = "F" + (_fonts.Count + 1) };
        }

        var size = run.FontRenderingEmSize;
        var text = run.Characters;
        var cluster = run.ClusterMap;
        for (var i = 0; i < run.GlyphIndices.Count; i++)
        {
            var glyph = run.GlyphIndices[i];
            // Advance widths are stored in thousandths of an em, the PDF glyph unit; an advance of
            // 0.5 em is stored as 500.
            font.Widths[glyph] = typeface.AdvanceWidths.TryGetValue(glyph, out var width) ? width * 1000d : 0d;
            if (text is not null && !font.Unicode.ContainsKey(glyph))
            {
                // The cluster map gives each character the index of its first glyph, so IndexOf
                // finds the first character that starts at glyph i; only that one character is
                // mapped, and the first mapping per glyph wins.
                var position = cluster is null ? i : cluster.IndexOf((ushort)i);
                if (position >= 0 && position < text.Count) font.Unicode[glyph] = text[position].ToString();
            }
        }

        var origin = run.BaselineOrigin;
        // The font is set at size 1 and this matrix scales by the em size, with the Y flip undoing
        // the page flip so glyphs stand upright at the baseline origin.
        var matrix = new Matrix(size, 0, 0, -size, origin.X, origin.Y);
        matrix.Append(m);
        sb.Append("BT\n");
        sb.Append(Color(brush?.Color ?? Colors.Black, false));
        sb.Append($"/{font.Name} 1 Tf {Num(matrix.M11)} {Num(matrix.M12)} {Num(matrix.M21)} {Num(matrix.M22)} {Num(matrix.OffsetX)} {Num(matrix.OffsetY)} Tm [");
        for (var i = 0; i < run.GlyphIndices.Count; i++)
        {
            var glyph = run.GlyphIndices[i];
            // With Identity-H encoding each glyph id is written as a two-byte hex code that serves
            // directly as the CID.
            sb.Append('<').Append(glyph.ToString("X4")).Append('>');
            var designAdvance = font.Widths[glyph];
            var actualAdvance = run.AdvanceWidths[i] / size * 1000d;
            // A positive TJ number moves the next glyph left, so this moves each glyph to WPF's
            // actual advance; for a 500-unit glyph drawn 7 units wide at size 12, actual is 583.33
            // and delta is -83.33.
            var delta = designAdvance - actualAdvance;
            if (Math.Abs(delta) > 0.01) sb.Append(' ').Append(Num(delta)).Append(' ');
        }
        sb.Append("] TJ\nET\n");
    }

    private void WriteFont(GlyphTypeface typeface, FontEntry font)
    {
        byte[] bytes;
        using (var source = typeface.GetFontStream())
        using (var memory = new MemoryStream())
        {
            source.CopyTo(memory);
            bytes = memory.ToArray();
        }

        // A collection holds several faces; only the used face is extracted as a standalone font.
        if (bytes.Length > 4 && bytes[0] == (byte)'t' && bytes[1] == (byte)'t' &&
            bytes[2] == (byte)'c' && bytes[3] == (byte)'f')
            bytes = typeface.ComputeSubset(font.Widths.Keys);

        // An OTTO tag marks CFF-based outlines, which are embedded as FontFile3 with a
        // CIDFontType0; anything else is treated as TrueType under FontFile2.
        var opentype = bytes.Length > 4 && bytes[0] == (byte)'O' && bytes[1] == (byte)'T' &&
                       bytes[2] == (byte)'T' && bytes[3] == (byte)'O';
        var family = typeface.FamilyNames.Values.FirstOrDefault() ?? "SimHei";
        // Keeps only ASCII letters and digits so the name is a valid PDF name; for example "Segoe
        // UI" becomes "F1+SegoeUI".
        var safeFamily = new string(family.Where(char.IsAsciiLetterOrDigit).ToArray());
        var baseFont = font.Name + "+" + safeFamily;
        var dataId = Reserve();
        var descriptor = Reserve();
        var descendant = Reserve();
        var toUnicode = Reserve();
        Stream(dataId, opentype ? "/Subtype /OpenType" : $"/Length1 {bytes.Length}", bytes);
        var em = 1000d;
        // The bounding box is an estimate from the baseline, not the real glyph bounds; for a
        // baseline of 0.9 it is [0 -270 1000 900].
        var bbox = $"[0 {Num(-typeface.Baseline * em * 0.3)} {Num(em)} {Num(typeface.Baseline * em)}]";
        Obj(descriptor,
            $"<< /Type /FontDescriptor /FontName /{baseFont} /Flags 32 /FontBBox {bbox} /ItalicAngle 0" +
            $" /Ascent {Num(typeface.Baseline * em)} /Descent {Num(-(typeface.Height - typeface.Baseline) * em)} " +
            $"/CapHeight {Num(typeface.CapsHeight * em)} /StemV 80 " +
            $"/{(opentype ? "FontFile3" : "FontFile2")} {dataId} 0 R >>");
        var widths = new StringBuilder();
        // Widths are listed one glyph at a time in ascending order, since the sorted dictionary
        // yields its keys in order; glyphs not listed fall back to DW 1000.
        foreach (var (glyph, width) in font.Widths) widths.Append($"{glyph} [{Num(width)}] ");
        Obj(descendant,
            $"<< /Type /Font /Subtype /{(opentype ? "CIDFontType0" : "CIDFontType2")} /BaseFont /{baseFont} /CIDSystemInfo << /Registry (Adobe) /Ordering (Identity) /Supplement 0 >> /FontDescriptor {descriptor} 0 R /DW 1000 /W [{widths}]" +
            (opentype ? "" : " /CIDToGIDMap /Identity") + " >>");
        var cmap = new StringBuilder("/CIDInit /ProcSet findresource begin 12 dict begin begincmap /CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def 1 begincodespacerange <0000> <FFFF> endcodespacerange ");
        // Mappings are split into blocks of at most 100 entries, the limit for one bfchar block.
        foreach (var chunk in font.Unicode.Chunk(100))
        {
            cmap.Append($"{chunk.Length} beginbfchar ");
            // Each character is written as a four-digit hex UTF-16 code unit, so text can be
            // copied and searched in a viewer.
            foreach (var (glyph, text) in chunk) cmap.Append($"<{glyph:X4}> <{string.Concat(text.Select(c => ((int)c).ToString("X4")))}> ");
            cmap.Append("endbfchar ");
        }
        cmap.Append("endcmap CMapName currentdict /CMap defineresource pop end end");
        Stream(toUnicode, "", Encoding.ASCII.GetBytes(cmap.ToString()));
        Obj(font.Id, $"<< /Type /Font /Subtype /Type0 /BaseFont /{baseFont} /Encoding /Identity-H /DescendantFonts [{descendant} 0 R] /ToUnicode {toUnicode} 0 R >>");
    }

    private void WriteImage(int id, BitmapSource bitmap)
    {
        // The alpha channel is dropped, and the rows are packed with no padding, for example a
        // 100×50 bitmap gives a stride of 300 and 15000 bytes.
        var rgb = new FormatConvertedBitmap(bitmap, PixelFormats.Rgb24, null, 0);
        var width = rgb.PixelWidth;
        var height = rgb.PixelHeight;
        var stride = width * 3;
        var pixels = new byte[stride * height];
        rgb.CopyPixels(pixels, stride, 0);
        Stream(id, $"/Type /XObject /Subtype /Image /Width {width} /Height {height} /ColorSpace /DeviceRGB /BitsPerComponent 8", pixels);
    }

    /// <summary>
    /// Per-typeface state gathered from glyph runs: the reserved font object id, the resource name,
    /// the widths of the glyphs used, and the first character found for each glyph.
    /// </summary>
    private sealed class FontEntry
    {
        public required int Id;
        public required string Name;
        public readonly SortedDictionary<ushort, double> Widths = [];
        public readonly Dictionary<ushort, string> Unicode = [];
    }
}
