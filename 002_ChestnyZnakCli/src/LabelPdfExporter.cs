/*
 * Writes a list of labels to a PDF file on a separate STA thread, one label per page. SaveAsync
 * checks the input, then tries the vector exporter. If that fails for any reason other than
 * cancellation, it falls back to the raster writer in this file. The raster writer renders each
 * label with LabelVisualFactory at 300 dpi, stores it as a Flate-compressed grayscale image, and
 * writes the PDF objects, cross-reference table and trailer directly. Progress is posted to the
 * dispatcher of the calling thread, and the file is only moved over the target once it is
 * complete.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace ChestnyZnakCli;

internal static class LabelUiExtensions
{
    /// <summary>
    /// Sets the Grid column attached property on the element and returns the same element, so a
    /// child can be placed in a column inside an initializer.
    /// </summary>
    public static T InColumn<T>(this T value, int column) where T : UIElement { Grid.SetColumn(value, column); return value; }
}
public static class LabelPdfExporter
{
    /// <summary>
    /// The returned task is completed by the worker thread: success after the file is in place,
    /// canceled when the token was signaled, faulted with the exporter's exception otherwise.
    /// Layout validation errors and an empty list throw synchronously, before any thread starts.
    /// </summary>
    public static Task SaveAsync(string path, IReadOnlyList<LabelCodeItem> items, LabelLayoutSettings layout,
        Action<int>? progress = null, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        LabelLayoutStore.Validate(layout);
        if (items.Count == 0) throw new InvalidOperationException("Нет этикеток для сохранения PDF.");
        // The property resolves the font only on the application's dispatcher thread, and keeps it
        // once found. Reading it here on the calling thread lets the worker thread get the
        // resolved font instead of null.
        _ = LabelVisualFactory.EmbeddedFont;
        var ui = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        var done = new TaskCompletionSource();
        var worker = new Thread(() =>
        {
            try
            {
                Action<int> reportProgress = n =>
                {
                    // Only every tenth page and the last one are reported; with 25 labels the
                    // callback sees 10, 20 and 25.
                    if (progress is null || (n % 10 != 0 && n != items.Count)) return;
                    // Posted without waiting, and skipped if cancellation was requested by the
                    // time it runs on the dispatcher.
                    _ = ui.BeginInvoke(() => { if (!cancellationToken.IsCancellationRequested) progress(n); });
                };
                // Any failure of the vector path except cancellation falls through to the raster
                // writer. The token is checked again first so a canceled export does not start
                // over.
                try { LabelVectorPdf.Save(path, items, layout, reportProgress, cancellationToken); }
                catch (Exception vectorUnavailable) when (vectorUnavailable is not OperationCanceledException)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    Save(path, items, layout, reportProgress, cancellationToken);
                }
                FirstUse.Record("pdf");
                done.SetResult();
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { done.SetCanceled(cancellationToken); }
            catch (Exception ex) { done.SetException(ex); }
        }) { IsBackground = true, Name = "MarkAssist PDF export" };
        // WPF visuals and RenderTargetBitmap need an STA thread. The background flag keeps this
        // thread from holding the process open.
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();
        return done.Task;
    }
    /// <summary>
    /// Object ids are written in increasing order with no gaps, so the cross-reference table can
    /// simply list the recorded offsets in sequence.
    /// </summary>
    private static void Save(string path, IReadOnlyList<LabelCodeItem> items, LabelLayoutSettings layout, Action<int>? progress, CancellationToken cancellationToken)
    {
        // Each call gets a new unique name, and CreateNew makes the open fail rather than
        // overwrite a file that already has that name.
        var temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var file = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write))
            {
                // Slot 0 stands for the free entry of object 0, so offsets[id] is where object id
                // starts.
                var offsets = new List<long> { 0 };
                void Write(string text) => file.Write(Encoding.ASCII.GetBytes(text));
                void Object(int id, string body) { offsets.Add(file.Position); Write($"{id} 0 obj\n{body}\nendobj\n"); }
                Write("%PDF-1.4\n%\xE2\xE3\xCF\xD3\n"); Object(1, "<< /Type /Catalog /Pages 2 0 R >>");
                int kidId = 2;
                // Each label takes three ids: its page 3+3i, its image 4+3i and its content stream
                // 5+3i. For two labels the kids are 3 and 6, and the last object is 8.
                Object(kidId, $"<< /Type /Pages /Count {items.Count} /Kids [" + string.Join(" ", Enumerable.Range(0, items.Count).Select(i => $"{3 + i * 3} 0 R")) + "] >>");
                // PDF units are points, 72 per inch; a 58 mm label is about 164.409 points wide.
                var pageWidth = layout.WidthMm * 72 / 25.4; var pageHeight = layout.HeightMm * 72 / 25.4;
                string Number(double value) => value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                string pdfWidth = Number(pageWidth), pdfHeight = Number(pageHeight);
                for (var index = 0; index < items.Count; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var content = LabelVisualFactory.Create(items[index], layout, 1, false);
                    var size = new Size(layout.WidthMm * 96 / 25.4, layout.HeightMm * 96 / 25.4);
                    content.Measure(size);
                    content.Arrange(new Rect(size));
                    content.UpdateLayout();
                    // Pixel size at 300 dpi, rounded up: 58 mm gives 686 pixels.
                    var px = (int)Math.Ceiling(layout.WidthMm * 300 / 25.4);
                    var py = (int)Math.Ceiling(layout.HeightMm * 300 / 25.4);
                    var bitmap = new RenderTargetBitmap(px, py, 300, 300, PixelFormats.Pbgra32);
                    bitmap.Render(content);
                    var gray = new FormatConvertedBitmap(bitmap, PixelFormats.Gray8, null, 0);
                    // Bitmap rows are padded to four bytes; the image stream needs them packed.
                    var stride = ((px * (int)PixelFormats.Gray8.BitsPerPixel + 31) / 32) * 4;
                    // With 686 pixels per row the stride is 688, so the loop below drops two
                    // padding bytes from each row.
                    var paddedPixels = new byte[stride * py];
                    gray.CopyPixels(paddedPixels, stride, 0);
                    var pixels = new byte[px * py];
                    for (var row = 0; row < py; row++)
                        Buffer.BlockCopy(paddedPixels, row * stride, pixels, row * px, px);
                    using var compressed = new MemoryStream();
                    using (var zlib = new System.IO.Compression.ZLibStream(compressed, System.IO.Compression.CompressionLevel.Fastest, true))
                        zlib.Write(pixels);
                    var pageId = 3 + index * 3; var imageId = pageId + 1; var streamId = pageId + 2;
                    Object(pageId, $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {pdfWidth} {pdfHeight}] /Resources << /XObject << /Im0 {imageId} 0 R >> >> /Contents {streamId} 0 R >>");
                    // The image object is written directly rather than through Object because its
                    // body is binary; its offset is recorded the same way.
                    offsets.Add(file.Position);
                    Write($"{imageId} 0 obj\n<< /Type /XObject /Subtype /Image /Width {px} /Height {py} /ColorSpace /DeviceGray /BitsPerComponent 8 /Filter /FlateDecode /Length {compressed.Length} >>\nstream\n");
                    compressed.Position = 0; compressed.CopyTo(file);
                    Write("\nendstream\nendobj\n");
                    // The content stream scales the unit-square image to the whole page and draws
                    // it.
                    var command = $"q {pdfWidth} 0 0 {pdfHeight} 0 0 cm /Im0 Do Q"; var streamObject = streamId;
                    Object(streamObject, $"<< /Length {Encoding.ASCII.GetByteCount(command)} >>\nstream\n{command}\nendstream");
                    progress?.Invoke(index + 1);
                }
                // offsets holds the placeholder plus one entry per object, 3 + 3n in all; for two
                // labels the table and /Size both give 9.
                var xref = file.Position; Write($"xref\n0 {offsets.Count}\n0000000000 65535 f \n");
                foreach (var offset in offsets.Skip(1)) Write(offset.ToString("0000000000", System.Globalization.CultureInfo.InvariantCulture) + " 00000 n \n");
                Write($"trailer << /Root 1 0 R /Size {offsets.Count} >>\nstartxref\n{xref}\n%%EOF\n");
            }
            // Checked after the file is closed and before the move, so cancellation during the
            // last page leaves the target as it was.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporaryPath, path, true);
        }
        finally
        {
            // Removes the temporary file whenever the move did not happen, such as after an
            // exception or cancellation.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }
}
