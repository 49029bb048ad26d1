/*
 * Runs as a command-line helper that renders PDF pages to raw BGRA bitmaps or passes a raw BGR
 * image to a native decoder, writing binary results to standard output. Main picks one operation
 * from the arguments. Each PDF operation loads the whole file into a pinned array, initialises
 * pdfium, and releases everything in finally blocks in reverse order. The pdf mode emits every
 * page, cropped to its inked area when that area is small. The labels mode emits the first page
 * with object bounds, character boxes and a single-digit mark read from the second page. Any
 * exception ends the process with its message on standard error and exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

#pragma warning disable CS1591
static class Program {
    /// <summary>
    /// Takes BGR pixels and a caller-owned output buffer; Decode treats the return value as the
    /// number of bytes written into output.
    /// </summary>
    [DllImport("libdmtx.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern int cz_decode(byte[] pixels, int w, int h, int timeout, [Out] byte[] output, int capacity);
    [DllImport("pdfium.dll")] static extern void FPDF_InitLibrary();
    [DllImport("pdfium.dll")] static extern void FPDF_DestroyLibrary();
    [DllImport("pdfium.dll")] static extern IntPtr FPDF_LoadMemDocument64(IntPtr bytes, nuint length, string? password);
    [DllImport("pdfium.dll")] static extern int FPDF_GetPageCount(IntPtr doc);
    [DllImport("pdfium.dll")] static extern IntPtr FPDF_LoadPage(IntPtr doc, int page);
    [DllImport("pdfium.dll")] static extern int FPDFPage_CountObjects(IntPtr page);
    [DllImport("pdfium.dll")] static extern IntPtr FPDFPage_GetObject(IntPtr page, int index);
    [DllImport("pdfium.dll")] static extern int FPDFPageObj_GetType(IntPtr pageObject);
    [DllImport("pdfium.dll")] static extern int FPDFPageObj_GetBounds(IntPtr pageObject, out float left, out float bottom, out float right, out float top);
    [DllImport("pdfium.dll")] static extern IntPtr FPDFText_LoadPage(IntPtr page);
    [DllImport("pdfium.dll")] static extern int FPDFText_CountChars(IntPtr textPage);
    [DllImport("pdfium.dll")] static extern uint FPDFText_GetUnicode(IntPtr textPage, int index);
    [DllImport("pdfium.dll")] static extern int FPDFText_GetCharBox(IntPtr textPage, int index, out double left, out double right, out double bottom, out double top);
    [DllImport("pdfium.dll")] static extern void FPDFText_ClosePage(IntPtr textPage);
    [DllImport("pdfium.dll")] static extern double FPDF_GetPageWidth(IntPtr page);
    [DllImport("pdfium.dll")] static extern double FPDF_GetPageHeight(IntPtr page);
    [DllImport("pdfium.dll")] static extern void FPDF_ClosePage(IntPtr page);
    [DllImport("pdfium.dll")] static extern void FPDF_CloseDocument(IntPtr doc);
    [DllImport("pdfium.dll")] static extern IntPtr FPDFBitmap_Create(int width, int height, int alpha);
    [DllImport("pdfium.dll")] static extern void FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
    [DllImport("pdfium.dll")] static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int left, int top, int width, int height, int rotate, int flags);
    [DllImport("pdfium.dll")] static extern int FPDFBitmap_GetStride(IntPtr bitmap);
    [DllImport("pdfium.dll")] static extern IntPtr FPDFBitmap_GetBuffer(IntPtr bitmap);
    [DllImport("pdfium.dll")] static extern void FPDFBitmap_Destroy(IntPtr bitmap);
    /// <summary>
    /// Accepts exactly one of four argument shapes; anything else, including extra arguments,
    /// throws and returns 1 through the catch below.
    /// </summary>
    static int Main(string[] args) { try {
            if (args.Length == 2 && args[0] == "pdf") { RenderPdf(args[1]); } else if (args.Length == 2 && args[0] == "labels") { RenderLabelPdf(args[1]); }
            else if (args.Length == 1 && args[0] == "decode") { Decode(); }
            else if (args.Length == 1 && args[0] == "--startup-smoke-test") { Smoke(); }
            else throw new ArgumentException("Неизвестная операция считывателя.");
            return 0;
        } catch (Exception exception) { Console.Error.WriteLine(exception.Message); return 1; }
    }
    /// <summary>
    /// Only loads and unloads pdfium, so this check fails when the native library cannot be found
    /// or bound.
    /// </summary>
    static void Smoke() { FPDF_InitLibrary(); FPDF_DestroyLibrary(); }
    /// <summary>
    /// Reads two little-endian Int32 values (width, then height) from standard input, followed by
    /// width*height*3 pixel bytes. Writes only the decoder's result bytes to standard output, with
    /// no length prefix.
    /// </summary>
    static void Decode() {
        using var input = new BinaryReader(Console.OpenStandardInput());
        int width = input.ReadInt32(), height = input.ReadInt32();
        // The product is formed as long so that large dimensions cannot wrap before the
        // 40,000,000-pixel limit is checked; after this check, width*height*3 is at most
        // 120,000,000 and fits in int.
        if (width <= 0 || height <= 0 || (long)width * height > 40_000_000) throw new InvalidDataException("Недопустимый размер изображения.");
        var bgr = input.ReadBytes(checked(width * height * 3));
        // ReadBytes returns a shorter array when input ends early, so a truncated image is caught
        // here.
        if (bgr.Length != width * height * 3) throw new EndOfStreamException();
        const int capacity = 1_000_000; var output = new byte[capacity];
        int length = cz_decode(bgr, width, height, 1800, output, capacity);
        // Results shorter than 4 bytes, or reported as longer than the buffer, are treated as
        // failures, so output is never read past capacity.
        if (length < 4 || length > capacity) throw new InvalidDataException("Ошибка резервного считывателя.");
        Console.OpenStandardOutput().Write(output, 0, length);
    }
    static void RenderPdf(string path) {
        if (new FileInfo(path).Length > 250_000_000) throw new InvalidDataException("PDF больше 250 МБ.");
        // Pinned so the address handed to pdfium stays fixed while the document is open; the
        // handle is freed only after the document is closed and the library is destroyed.
        byte[] data = File.ReadAllBytes(path); var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
        FPDF_InitLibrary(); IntPtr doc = IntPtr.Zero;
        try { doc = FPDF_LoadMemDocument64(handle.AddrOfPinnedObject(), (nuint)data.Length, null); if (doc == IntPtr.Zero) throw new InvalidDataException("PDF повреждён, защищён паролем или не поддерживается.");
            int count = FPDF_GetPageCount(doc);
            // The page count is written first. Each page record is flushed as soon as it is
            // rendered, so a failure on a later page leaves the earlier records already written.
            using var stdout = Console.OpenStandardOutput(); using var w = new BinaryWriter(stdout); w.Write(count);
            for (int index = 0; index < count; index++) {
                IntPtr page = FPDF_LoadPage(doc, index); if (page == IntPtr.Zero) throw new InvalidDataException($"Не удалось открыть страницу {index + 1}.");
                IntPtr bitmap = IntPtr.Zero; try {
                    double sourceWidth = FPDF_GetPageWidth(page), sourceHeight = FPDF_GetPageHeight(page);
                    if (sourceWidth <= 0 || sourceHeight <= 0) throw new InvalidDataException("Недопустимый размер страницы.");
                    // The probe renders at one pixel per page unit, e.g. 595 × 842 pixels for an
                    // A4 page of 595 × 842 points.
                    int probeWidth = Math.Max(1, (int)Math.Ceiling(sourceWidth)), probeHeight = Math.Max(1, (int)Math.Ceiling(sourceHeight));
                    var probeBitmap = FPDFBitmap_Create(probeWidth, probeHeight, 1);
                    if (probeBitmap == IntPtr.Zero) throw new InvalidOperationException("Не удалось создать предпросмотр страницы.");
                    int left = 0, top = 0, renderedWidth = probeWidth, renderedHeight = probeHeight; bool cropped;
                    // The bitmap is filled white first, so areas the page leaves unpainted read as
                    // white rather than as ink.
                    try { FPDFBitmap_FillRect(probeBitmap, 0, 0, probeWidth, probeHeight, 0xFFFFFFFF); FPDF_RenderPageBitmap(probeBitmap, page, 0, 0, probeWidth, probeHeight, 0, 0x01);
                        int probeStride = FPDFBitmap_GetStride(probeBitmap);
                        var pixels = new byte[checked(probeStride * probeHeight)]; Marshal.Copy(FPDFBitmap_GetBuffer(probeBitmap), pixels, 0, pixels.Length);
                        int minX = probeWidth, maxX = -1, minY = probeHeight, maxY = -1;
                        for (int y = 0; y < probeHeight; y++) for (int x = 0; x < probeWidth; x++) {
                            // A pixel counts as ink when any of its first three bytes is 0xF4 or
                            // lower, and its coordinates widen the bounding box.
                            int at = y * probeStride + x * 4; if (pixels[at] <= 0xF4 || pixels[at + 1] <= 0xF4 || pixels[at + 2] <= 0xF4) { minX = Math.Min(minX, x); maxX = Math.Max(maxX, x); minY = Math.Min(minY, y); maxY = Math.Max(maxY, y); }
                        }
                        // Crops only when ink exists and its box covers under 3/5 of the probe.
                        // For A4 the limit is 595*842*3/5 = 300,594 pixels, so a 100 × 100 box
                        // qualifies.
                        cropped = maxX >= minX && maxY >= minY && (long)(maxX - minX + 1) * (maxY - minY + 1) < (long)probeWidth * probeHeight * 3 / 5;
                        // renderedWidth and renderedHeight hold exclusive right and bottom edges
                        // of a 12-pixel margin clamped to the probe, not sizes. For a box spanning
                        // x 100..199 and y 50..149, this gives left 88, top 38, right 212 and
                        // bottom 162, so the crop is 124 × 124 units.
                        if (cropped) { left = Math.Max(0, minX - 12); top = Math.Max(0, minY - 12); renderedWidth = Math.Min(probeWidth, maxX + 13); renderedHeight = Math.Min(probeHeight, maxY + 13); }
                    } finally { FPDFBitmap_Destroy(probeBitmap); }
                    double scale = cropped ? 300.0 / 72 : 150.0 / 72, cropWidth = renderedWidth - left, cropHeight = renderedHeight - top;
                    // Caps output near 25,000,000 pixels, since area × scale² stays ≤ 25e6 before
                    // rounding up. For the 124 × 124 crop the cap is about 40.3, so 300/72 stays
                    // and the bitmap is 517 × 517. An uncropped A4 page at 150/72 becomes 1240 ×
                    // 1755.
                    scale = Math.Min(scale, Math.Sqrt(25_000_000.0 / (cropWidth * cropHeight)));
                    int width = Math.Max(1, (int)Math.Ceiling(cropWidth * scale)), height = Math.Max(1, (int)Math.Ceiling(cropHeight * scale));
                    bitmap = FPDFBitmap_Create(width, height, 1);
                    if (bitmap == IntPtr.Zero) throw new InvalidOperationException("Не удалось создать изображение страницы.");
                    FPDFBitmap_FillRect(bitmap, 0, 0, width, height, 0xFFFFFFFF);
                    // Renders the whole page at scaled size, shifted left and up by the scaled
                    // crop origin, so the cropped region lands at the bitmap origin. In the
                    // example the offsets are -367 and -158, and the scaled page is 2479 × 3508.
                    FPDF_RenderPageBitmap(bitmap, page, -(int)Math.Round(left * scale), -(int)Math.Round(top * scale), (int)Math.Round(sourceWidth * scale), (int)Math.Round(sourceHeight * scale), 0, 0x01);
                    int stride = FPDFBitmap_GetStride(bitmap); var bgra = new byte[checked(stride * height)];
                    Marshal.Copy(FPDFBitmap_GetBuffer(bitmap), bgra, 0, bgra.Length);
                    // Page record: width, height, stride, byte count, then the raw rows, each
                    // stride bytes long.
                    w.Write(width); w.Write(height); w.Write(stride); w.Write(bgra.Length); w.Write(bgra); w.Flush();
                } finally { if (bitmap != IntPtr.Zero) FPDFBitmap_Destroy(bitmap); FPDF_ClosePage(page); }
            }
        } finally { if (doc != IntPtr.Zero) FPDF_CloseDocument(doc); FPDF_DestroyLibrary(); handle.Free(); }
    }
    // Считывает только векторные контуры этикетки и исправления из векторного текста, не применяя распознавание символов.
    static void RenderLabelPdf(string path) {
        if (new FileInfo(path).Length > 250_000_000) throw new InvalidDataException("PDF больше 250 МБ.");
        byte[] data = File.ReadAllBytes(path); var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
        // All handles are declared up front, so the single finally can release whichever ones were
        // opened before a failure.
        FPDF_InitLibrary(); IntPtr doc = IntPtr.Zero, page = IntPtr.Zero, bitmap = IntPtr.Zero, textPage = IntPtr.Zero;
        try {
            doc = FPDF_LoadMemDocument64(handle.AddrOfPinnedObject(), (nuint)data.Length, null); if (doc == IntPtr.Zero) throw new InvalidDataException("PDF повреждён, защищён паролем или не поддерживается.");
            int pageCount = FPDF_GetPageCount(doc); if (pageCount < 1) throw new InvalidDataException("В PDF нет страниц.");
            page = FPDF_LoadPage(doc, 0); if (page == IntPtr.Zero) throw new InvalidDataException("Не удалось открыть первую страницу PDF.");
            double pageWidth = FPDF_GetPageWidth(page), pageHeight = FPDF_GetPageHeight(page);
            if (pageWidth <= 0 || pageHeight <= 0) throw new InvalidDataException("Недопустимый размер страницы PDF.");
            // Same pixel cap as RenderPdf, but uses Round rather than Ceiling for the size, so an
            // A4 page becomes 2479 × 3508.
            double scale = Math.Min(300.0 / 72, Math.Sqrt(25_000_000.0 / (pageWidth * pageHeight)));
            int width = Math.Max(1, (int)Math.Round(pageWidth * scale)), height = Math.Max(1, (int)Math.Round(pageHeight * scale));
            bitmap = FPDFBitmap_Create(width, height, 1); if (bitmap == IntPtr.Zero) throw new InvalidOperationException("Не удалось создать изображение этикетки.");
            FPDFBitmap_FillRect(bitmap, 0, 0, width, height, 0xFFFFFFFF);
            FPDF_RenderPageBitmap(bitmap, page, 0, 0, width, height, 0, 0x01);
            using var stdout = Console.OpenStandardOutput(); using var writer = new BinaryWriter(stdout);
            // Stream order: page count, first-page width and height as doubles, object boxes,
            // character boxes, marking digit, then the bitmap record.
            writer.Write(pageCount); writer.Write(pageWidth); writer.Write(pageHeight);
            var vectors = new List<(float Left, float Bottom, float Right, float Top)>();
            for (int i = 0, count = FPDFPage_CountObjects(page); i < count; i++) {
                IntPtr vectorObject = FPDFPage_GetObject(page, i);
                // Keeps only objects whose type code is 3; null object handles are skipped.
                if (vectorObject == IntPtr.Zero || FPDFPageObj_GetType(vectorObject) != 3) continue;
                // Boxes are kept only when the call succeeds and both width and height are
                // positive.
                if (FPDFPageObj_GetBounds(vectorObject, out float left, out float bottom, out float right, out float top) != 0 && left < right && bottom < top) vectors.Add((left, bottom, right, top));
            }
            writer.Write(vectors.Count);
            // Float bounds are widened to double, so every coordinate in the stream is eight
            // bytes.
            foreach (var vector in vectors) { writer.Write((double)vector.Left); writer.Write((double)vector.Bottom); writer.Write((double)vector.Right); writer.Write((double)vector.Top); }
            // Учитывается только явно извлекаемый текст; растеризация и распознавание шрифтов не применяются.
            var texts = new List<(int Code, double Left, double Bottom, double Right, double Top)>();
            textPage = FPDFText_LoadPage(page);
            // Reads at most 20,000 characters; if the text page fails to load, a count of 0 is
            // written.
            if (textPage != IntPtr.Zero) for (int i = 0, count = FPDFText_CountChars(textPage); i < count && i < 20000; i++) {
                // The checked cast throws OverflowException for values above int.MaxValue, which
                // ends the run through Main's catch.
                int code = checked((int)FPDFText_GetUnicode(textPage, i));
                // Codes below 32 are dropped. GetCharBox yields left, right, bottom, top, and the
                // tuple reorders these to left, bottom, right, top to match the object records.
                if (code >= 32 && code <= 0x10FFFF && FPDFText_GetCharBox(textPage, i, out double left, out double right, out double bottom, out double top) != 0) texts.Add((code, left, bottom, right, top));
            }
            writer.Write(texts.Count); foreach (var text in texts) { writer.Write(text.Code); writer.Write(text.Left); writer.Write(text.Bottom); writer.Write(text.Right); writer.Write(text.Top); }
            // Stays 0 when there is no second page or it cannot be loaded or read.
            int markingSymbol = 0;
            if (pageCount > 1) {
                IntPtr secondPage = FPDF_LoadPage(doc, 1);
                if (secondPage != IntPtr.Zero) { IntPtr secondTextPage = FPDFText_LoadPage(secondPage);
                    try { if (secondTextPage != IntPtr.Zero) {
                        double secondHeight = FPDF_GetPageHeight(secondPage);
                        var symbols = new List<int>();
                        for (int i = 0, count = FPDFText_CountChars(secondTextPage); i < count && i < 20000; i++) {
                            int code = checked((int)FPDFText_GetUnicode(secondTextPage, i));
                            // A character qualifies when its code is 33 or higher and its left
                            // edge lies in [0, min(45, 30% of the first page's width)). Its top
                            // must also sit less than 20 units below the second page's top edge,
                            // as page y grows upward.
                            if (code >= 33 && FPDFText_GetCharBox(secondTextPage, i, out double left, out double right, out double bottom, out double top) != 0
                                && left >= 0 && left < Math.Min(45, pageWidth * 0.3) && secondHeight - top >= 0 && secondHeight - top < 20) symbols.Add(code);
                        }
                        // Только единственный верхний символ считается исправлением; композиции и слова не принимаются.
                        if (symbols.Count == 1 && symbols[0] is >= 48 and <= 57) markingSymbol = symbols[0] - 48; } }
                    finally { if (secondTextPage != IntPtr.Zero) FPDFText_ClosePage(secondTextPage); FPDF_ClosePage(secondPage); }
                }
            }
            writer.Write(markingSymbol);
            // The bitmap is copied only after all metadata is written, so its record always comes
            // last in the stream.
            int stride = FPDFBitmap_GetStride(bitmap); var bgra = new byte[checked(stride * height)];
            Marshal.Copy(FPDFBitmap_GetBuffer(bitmap), bgra, 0, bgra.Length);
            writer.Write(width); writer.Write(height); writer.Write(stride); writer.Write(bgra.Length); writer.Write(bgra); writer.Flush();
        } finally { if (bitmap != IntPtr.Zero) FPDFBitmap_Destroy(bitmap); if (textPage != IntPtr.Zero) FPDFText_ClosePage(textPage); if (page != IntPtr.Zero) FPDF_ClosePage(page); if (doc != IntPtr.Zero) FPDF_CloseDocument(doc); FPDF_DestroyLibrary(); handle.Free(); }
    }
}
#pragma warning restore CS1591
