/*
 * Reads DataMatrix codes from image files and PDFs and reports the results per frame or per batch
 * of pages through an IProgress of ScanPageResult. ReadAsync handles files one at a time. A PDF
 * goes to ReadPdfAsync, which runs a render/decode pipeline and retries it once if nothing was
 * published. Any other file is opened with the WPF BitmapDecoder, and each frozen frame goes to
 * DecodePhotoAsync. Decode is the in-process ZXing stage shared by both paths: a quick whole-image
 * pass, overlapping tiles, crops around dark connected regions, finer tiles, and a final
 * TRY_HARDER pass, with the found codes deduplicated.
 */
using System.Collections;
using System.Threading.Channels;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZXing;
using ZXing.Common;
using ZXing.Datamatrix;
using ZXing.Multi;

namespace ChestnyZnakCli;

/// <summary>
/// Читает коды DataMatrix из файлов по пути. Изображения проверяются ZXing по кадрам; запасные пути —
/// уменьшенные копии кадра и внешний процесс. PDF рендерится страницами во внешнем процессе,
/// а страницы декодируются параллельно.
/// </summary>
public static class DataMatrixFileReader
{
    /// <summary>
    /// Files are processed one after another. A failure in one file becomes a single error result
    /// with ItemsProcessed 1, and the loop moves on to the next file; only cancellation of token
    /// stops the whole scan.
    /// </summary>
    public static async Task ReadAsync(IEnumerable<string> files, IProgress<ScanPageResult> progress,
        CancellationToken token)
    {
        foreach (string path in files)
        {
            token.ThrowIfCancellationRequested();
            string name = Path.GetFileName(path);
            try
            {
                // The size is checked before anything is opened. The exception thrown here is
                // caught below and reported as this file's error message.
                if (new FileInfo(path).Length > 250_000_000)
                {
                    throw new InvalidOperationException("Файл больше 250 МБ — чтение прервано.");
                }
                // The extension comparison ignores case, so ".PDF" also takes the PDF route, and
                // continue skips the image path entirely.
                if (Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    await ReadPdfAsync(path, name, progress, token);
                    continue;
                }
                using FileStream stream = File.OpenRead(path);
                // OnLoad decodes the whole image while the stream is open. Freezing each frame
                // makes it immutable, so it can be used from whatever thread the awaits in
                // DecodePhotoAsync resume on.
                List<BitmapFrame> frames = BitmapDecoder.Create(
                    stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad)
                    .Frames.ToList();
                foreach (BitmapFrame frame in frames)
                {
                    frame.Freeze();
                }
                for (int index = 0; index < frames.Count; index++)
                {
                    IReadOnlyList<string> codes = await DecodePhotoAsync(frames[index], token);
                    // Frame labels are 1-based, and each frame counts as one processed item.
                    progress.Report(new ScanPageResult(
                        $"{name} · страница {index + 1}", codes, FilePath: path, ItemsProcessed: 1));
                }
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                // This is reached when an OperationCanceledException occurs while token itself is
                // not cancelled. The file gets one result with the message, and the loop goes on
                // to the next file.
                progress.Report(new ScanPageResult(
                    name, Array.Empty<string>(),
                    "Слишком долгое чтение этого кадра — он пропущен; чтение не останавливалось.",
                    path, ItemsProcessed: 1));
            }
            catch (OperationCanceledException)
            {
                // Cancellation by the caller is rethrown, so no further files are read.
                throw;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // OutOfMemoryException is excluded by the filter and propagates; every other
                // exception becomes this file's error result.
                progress.Report(new ScanPageResult(
                    name, Array.Empty<string>(), exception.Message, path, ItemsProcessed: 1));
            }
        }
    }

    /// <summary>Чтение фотографии: сначала кадр целиком, при неудаче — уменьшенные копии (0.5, 0.25, 0.75), затем внешний процесс для полного кадра и для каждой уменьшенной копии.</summary>
    public static async Task<IReadOnlyList<string>> DecodePhotoAsync(BitmapSource image,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // The whole image is tried in-process first, and any non-empty result is returned at once.
        IReadOnlyList<string> codes = Decode(image, token);
        if (codes.Count > 0)
        {
            return codes;
        }
        // Замороженная копия кадра в Bgr24 для масштабирования и внешнего процесса.
        FormatConvertedBitmap gray = new(image, PixelFormats.Bgr24, null, 0);
        int rowBytes = checked(gray.PixelWidth * 3);
        byte[] bgr = new byte[checked(rowBytes * gray.PixelHeight)];
        // The pixels are copied into a new Bgr24 BitmapSource at 96 DPI, giving a frozen bitmap
        // that the reduced copies and the external process work from. The checked arithmetic
        // throws OverflowException instead of wrapping on very large sizes.
        gray.CopyPixels(bgr, rowBytes, 0);
        BitmapSource frozen = BitmapSource.Create(gray.PixelWidth, gray.PixelHeight, 96, 96,
            PixelFormats.Bgr24, null, bgr, rowBytes);
        frozen.Freeze();
        // Уменьшенные копии, у которых меньшая сторона не короче 256 пикселей.
        List<BitmapSource> scales = new();
        foreach (double scale in new double[] { 0.5, 0.25, 0.75 })
        {
            token.ThrowIfCancellationRequested();
            // Example for a 1200×900 frame: the smaller side is 900, so 0.5 gives 450 (kept), 0.25
            // gives 225 (skipped) and 0.75 gives 675 (kept).
            if (Math.Min(frozen.PixelWidth, frozen.PixelHeight) * scale < 256)
            {
                continue;
            }
            // Each reduced copy is frozen before it is decoded, and it is kept in scales only if
            // ZXing found nothing on it.
            TransformedBitmap reduced = new(frozen, new ScaleTransform(scale, scale));
            reduced.Freeze();
            codes = Decode(reduced, token);
            if (codes.Count > 0)
            {
                return codes;
            }
            scales.Add(reduced);
        }
        // Последняя попытка — внешний процесс.
        codes = await NativeBarcodeProcess.DecodeAsync(frozen, token);
        if (codes.Count > 0)
        {
            return codes;
        }
        foreach (BitmapSource reduced in scales)
        {
            token.ThrowIfCancellationRequested();
            codes = await NativeBarcodeProcess.DecodeAsync(reduced, token);
            if (codes.Count > 0)
            {
                return codes;
            }
        }
        // If nothing is found anywhere, the last empty list is returned.
        return codes;
    }

    /// <summary>
    /// Чтение PDF через конвейер. Если конвейер упал до того, как была опубликована хотя бы одна
    /// страница, файл после короткой паузы читается заново; иначе ошибка уходит наружу.
    /// </summary>
    private static async Task ReadPdfAsync(string path, string name, IProgress<ScanPageResult> progress,
        CancellationToken token)
    {
        // emittedPages is the sum of ItemsProcessed over results already passed on to progress. It
        // decides whether a failed attempt may be retried.
        int emittedPages = 0;
        // InlineProgress calls the callback synchronously, so emittedPages is already up to date
        // when the exception filter below reads it.
        InlineProgress reportProgress = new(result =>
        {
            emittedPages += result.ItemsProcessed;
            progress.Report(result);
        });

        // Повторная попытка только если ни одна страница ещё не опубликована.
        try
        {
            await ReadPdfAttemptAsync(path, name, reportProgress, token);
        }
        catch (Exception exception) when (exception is not OperationCanceledException
            and not OutOfMemoryException && emittedPages == 0)
        {
            // The pause respects token. The second attempt reports straight to progress, so a
            // failure there propagates to ReadAsync and becomes the file's error result; there is
            // no third attempt.
            await Task.Delay(150, token);
            await ReadPdfAttemptAsync(path, name, progress, token);
        }
    }

    /// <summary>
    /// Adapts a delegate to IProgress of ScanPageResult by calling it directly on the reporting
    /// thread.
    /// </summary>
    private sealed class InlineProgress(Action<ScanPageResult> report) : IProgress<ScanPageResult>
    {
        public void Report(ScanPageResult value) => report(value);
    }

    /// <summary>
    /// Рендер страниц и DataMatrix-чтение идут конвейером: producer пишет страницы в ограниченный
    /// канал, а от двух до четырёх worker'ов (ProcessorCount/2) декодируют их параллельно.
    /// Progress публикуется пачками, чтобы UI-thread не становился узким местом.
    /// </summary>
    private static async Task ReadPdfAttemptAsync(string path, string name, IProgress<ScanPageResult> progress,
        CancellationToken token)
    {
        // Example: 8 logical processors give 4 workers, 2 processors give 1 (raised to 2), and 16
        // give 8 (capped at 4).
        int workerCount = Math.Clamp(Environment.ProcessorCount / 2, 2, 4);
        // The capacity equals the worker count, and with FullMode Wait the producer awaits
        // WriteAsync when the channel is full. This caps the number of rendered pages waiting in
        // memory.
        Channel<RenderedPdfPage> pages = Channel.CreateBounded<RenderedPdfPage>(
            new BoundedChannelOptions(workerCount)
            {
                FullMode = BoundedChannelFullMode.Wait,
                SingleWriter = true,
                SingleReader = false
            });
        // The decoded channel is unbounded, so workers never wait on it. Its single reader is the
        // batching loop below.
        Channel<DecodedPage> decoded = Channel.CreateUnbounded<DecodedPage>(
            new UnboundedChannelOptions { SingleWriter = false, SingleReader = true });

        async Task produce()
        {
            try
            {
                // Completing the writer with the exception makes the workers' ReadAllAsync throw
                // it. Rethrowing also faults producer, which the complete task then forwards to
                // the consumer.
                await foreach (RenderedPdfPage page in NativeBarcodeProcess.RenderPdfAsync(path, token))
                {
                    await pages.Writer.WriteAsync(page, token);
                }
                // Normal completion lets each worker's ReadAllAsync end once the remaining pages
                // are drained.
                pages.Writer.TryComplete();
            }
            catch (Exception exception)
            {
                pages.Writer.TryComplete(exception);
                throw;
            }
        }

        // The producer is started before the workers, so rendering begins while they are being
        // created.
        Task producer = produce();

        async Task decodeLoop()
        {
            await foreach (RenderedPdfPage page in pages.Reader.ReadAllAsync(token))
            {
                try
                {
                    // ZXing runs first, and the external process is used only when ZXing found no
                    // code. Decode throws for pages over 40 megapixels, which is caught below as
                    // that page's error.
                    IReadOnlyList<string> codes = Decode(page.Image, token);
                    if (codes.Count == 0)
                    {
                        codes = await NativeBarcodeProcess.DecodeAsync(page.Image, token);
                    }
                    await decoded.Writer.WriteAsync(
                        new DecodedPage(page.Number, page.Total, codes, codes.Count == 0 ? "Код на странице не распознан" : null), token);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // Cancellation of the caller's token ends the worker; any other error,
                    // including a timeout, becomes an error record for
                    // that page, and the other pages keep going.
                    throw;
                }
                catch (Exception exception)
                {
                    // A failure on one page becomes an error record, and this worker keeps taking
                    // further pages.
                    await decoded.Writer.WriteAsync(
                        new DecodedPage(page.Number, page.Total, Array.Empty<string>(), exception.Message), token);
                }
            }
        }

        Task[] workers = Enumerable.Range(0, workerCount).Select(_ => decodeLoop()).ToArray();
        // Waits for the producer and then the workers, and completes decoded either normally or
        // with their exception, so the consumer loop always ends. CancellationToken.None ensures
        // this task runs and completes the channel even after cancellation.
        Task complete = Task.Run(async () =>
        {
            try
            {
                await producer;
                await Task.WhenAll(workers);
                decoded.Writer.TryComplete();
            }
            catch (Exception exception)
            {
                decoded.Writer.TryComplete(exception);
            }
        }, CancellationToken.None);

        // The batch accumulates the codes, errors and page count until the next flush.
        List<string> batchCodes = new(256);
        List<string> batchErrors = new();
        int batchPages = 0;
        int completed = 0;
        int total = 0;
        DateTime lastReport = DateTime.UtcNow;
        await foreach (DecodedPage page in decoded.Reader.ReadAllAsync(token))
        {
            // Pages can arrive out of order, so completed counts arrivals, not page numbers.
            completed++;
            total = page.Total;
            batchPages++;
            batchCodes.AddRange(page.Codes);
            if (page.Error is not null)
            {
                batchErrors.Add($"стр. {page.Number}: {page.Error}");
            }
            // Дешёвый progress: полный UI-прогресс публикуем раз в несколько страниц,
            // чтобы не шуметь на длинных PDF.
            if (batchPages >= 100 || (DateTime.UtcNow - lastReport).TotalMilliseconds >= 300 || completed == total)
            {
                // A batch is flushed at 100 pages, after 300 ms since the last report, or on the
                // last page. ItemsProcessed is the batch's page count, which is what ReadPdfAsync
                // adds to emittedPages. At most the first 10 errors of a batch are joined into the
                // message.
                progress.Report(new ScanPageResult(
                    $"{name} · чтение страниц: {completed:N0}/{total:N0}",
                    batchCodes.ToArray(),
                    batchErrors.Count is 0 ? null : string.Join("; ", batchErrors.Take(10)),
                    path,
                    batchPages));
                batchCodes.Clear();
                batchErrors.Clear();
                batchPages = 0;
                lastReport = DateTime.UtcNow;
            }
        }
        // complete catches its own exceptions, so this only waits for it to finish. Pipeline
        // failures arrive through decoded's ReadAllAsync above.
        await complete;
    }

    public static IReadOnlyList<string> Decode(BitmapSource image, CancellationToken token)
    {
        // The product is computed in long so large sides cannot overflow int. Example: 8000×6000
        // is 48,000,000 pixels, so the image is rejected.
        if ((long)image.PixelWidth * image.PixelHeight > 40_000_000)
        {
            throw new InvalidOperationException("Изображение больше 40 мегапикселей — чтение прервано, программа не падает.");
        }
        FormatConvertedBitmap converted = new(image, PixelFormats.Bgr24, null, 0);
        int rowBytes = checked(converted.PixelWidth * 3);
        byte[] pixels = new byte[checked(rowBytes * converted.PixelHeight)];
        converted.CopyPixels(pixels, rowBytes, 0);
        RGBLuminanceSource source = new(
            pixels, converted.PixelWidth, converted.PixelHeight, RGBLuminanceSource.BitmapFormat.BGR24);
        // semanticHints restrict decoding to DataMatrix for the quick passes. fullAreaHints add
        // TRY_HARDER and are used in the passes that also try the inverted image.
        Dictionary<DecodeHintType, object?> semanticHints = new()
        {
            [DecodeHintType.POSSIBLE_FORMATS] = new[] { BarcodeFormat.DATA_MATRIX }
        };
        Dictionary<DecodeHintType, object?> fullAreaHints = new()
        {
            [DecodeHintType.TRY_HARDER] = true,
            [DecodeHintType.POSSIBLE_FORMATS] = new[] { BarcodeFormat.DATA_MATRIX }
        };
        // An ordinal set keeps each text once, even when several passes find the same code.
        ISet<string> codes = new HashSet<string>(StringComparer.Ordinal);

        // A pixel is dark when B+G+R is below 384, meaning an average below 128. Example:
        // (100,100,100) sums to 300 and is dark; (130,130,130) sums to 390 and is not.
        bool Dark(int pixelIndex) => pixels[pixelIndex * 3] + pixels[pixelIndex * 3 + 1] + pixels[pixelIndex * 3 + 2] < 384;
        bool[] seen;
        Queue<int> queue;
        // A pixel is marked before it is enqueued, so it enters the queue at most once.
        void Visit(int pixelIndex)
        {
            if (!seen[pixelIndex] && Dark(pixelIndex))
            {
                seen[pixelIndex] = true;
                queue.Enqueue(pixelIndex);
            }
        }

        void ReadArea(LuminanceSource area, IDictionary<DecodeHintType, object?> decodeHints, int passes)
        {
            token.ThrowIfCancellationRequested();
            for (int pass = 0; pass < passes; pass++)
            {
                // Pass 0 reads the area as it is; pass 1 inverts it, which covers light codes on a
                // dark background when passes is 2.
                BinaryBitmap bitmap = new(new HybridBinarizer(pass is 0 ? area : area.invert()));
                MultiFormatReader reader = new();
                GenericMultipleBarcodeReader multiReader = new(reader);
                Result[]? results = multiReader.decodeMultiple(bitmap, decodeHints);
                foreach (Result result in results ?? Array.Empty<Result>())
                {
                    string text = result.Text ?? "";
                    // A leading U+001D group separator is removed, and empty texts are not added.
                    if (text.StartsWith('\u001D'))
                    {
                        text = text[1..];
                    }
                    if (text.Length > 0)
                    {
                        codes.Add(text);
                    }
                }
            }
        }

        ReadArea(source, semanticHints, 1);
        // Небольшое изображение, на котором код уже найден, дальше не проверяется.
        if (converted.PixelWidth <= 1800 && converted.PixelHeight <= 1800 && codes.Count > 0)
        {
            // Only images no larger than 1800 pixels on both sides return here. Larger ones go on
            // to the tiles even if the whole-image pass found codes.
            return codes.ToList();
        }
        // Крупная страница сначала просматривается перекрывающимися фрагментами до 1400×1400
        // с шагом 1000 пикселей.
        if (converted.PixelWidth > 1800 || converted.PixelHeight > 1800)
        {
            // The tiles are up to 1400 pixels wide with a step of 1000, so neighbouring tiles
            // overlap by 400. Example for width 2500: x=0 (1400 wide), 1000 (1400 wide), 2000 (500
            // wide).
            for (int y = 0; y < converted.PixelHeight; y += 1000)
            {
                for (int x = 0; x < converted.PixelWidth; x += 1000)
                {
                    ReadArea(source.crop(x, y,
                        Math.Min(1400, converted.PixelWidth - x), Math.Min(1400, converted.PixelHeight - y)),
                        semanticHints, 1);
                }
            }
            if (codes.Count > 0)
            {
                return codes.ToList();
            }
        }
        // This point is reached only when no code has been found so far.
        seen = new bool[converted.PixelWidth * converted.PixelHeight];
        queue = new Queue<int>();
        // Pixels are scanned in row-major order, and cancellation is checked once per row.
        for (int start = 0; start < seen.Length; start++)
        {
            if (start % converted.PixelWidth is 0)
            {
                token.ThrowIfCancellationRequested();
            }
            if (seen[start] || !Dark(start))
            {
                continue;
            }
            int left = start % converted.PixelWidth, right = left;
            int top = start / converted.PixelWidth, bottom = top;
            int size = 0;
            seen[start] = true;
            queue.Enqueue(start);
            // A breadth-first fill over 4-connected dark pixels, tracking the component's pixel
            // count and bounding box.
            while (queue.TryDequeue(out int p))
            {
                if (++size % 8192 == 0)
                {
                    token.ThrowIfCancellationRequested();
                }
                int x = p % converted.PixelWidth, y = p / converted.PixelWidth;
                left = Math.Min(left, x);
                right = Math.Max(right, x);
                top = Math.Min(top, y);
                bottom = Math.Max(bottom, y);
                if (x > 0) Visit(p - 1);
                if (x + 1 < converted.PixelWidth) Visit(p + 1);
                if (y > 0) Visit(p - converted.PixelWidth);
                if (y + 1 < converted.PixelHeight) Visit(p + converted.PixelWidth);
            }
            int width = right - left + 1, height = bottom - top + 1;
            // Слишком мелкие и сильно вытянутые тёмные области пропускаются.
            if (size < 80 || width < 18 || height < 18 || width > height * 4 || height > width * 4)
            {
                // Example: a 100×20 component is skipped because 100 > 20×4.
                continue;
            }

            // Область почти во весь кадр пропускается; остальные читаются с полем вокруг границы.
            if (width > converted.PixelWidth * 0.95 && height > converted.PixelHeight * 0.95)
            {
                // Example for a 1000×800 image: a component 960×770 is skipped because 960 > 950
                // and 770 > 760.
                continue;
            }
            // The margin is the longer side divided by 8, but at least 8 pixels. Example: a
            // 200×160 component gets a margin of 25, and the crop is then clamped to the image
            // edges.
            int margin = Math.Max(8, Math.Max(width, height) / 8);
            int cropLeft = Math.Max(0, left - margin);
            int cropTop = Math.Max(0, top - margin);
            int cropRight = Math.Min(converted.PixelWidth, right + margin + 1);
            int cropBottom = Math.Min(converted.PixelHeight, bottom + margin + 1);
            // cropRight and cropBottom are exclusive bounds, so the differences are the crop's
            // width and height.
            ReadArea(source.crop(cropLeft, cropTop,
                    cropRight - cropLeft, cropBottom - cropTop), fullAreaHints, 2);
        }
        // This runs even if the component pass found codes. It uses finer tiles, 1200 pixels with
        // a step of 800, and reads each in both polarities with TRY_HARDER.
        for (int y = 0; y < converted.PixelHeight; y += 800)
        {
            for (int x = 0; x < converted.PixelWidth; x += 800)
            {
                ReadArea(
                    source.crop(x, y,
                        Math.Min(1200, converted.PixelWidth - x), Math.Min(1200, converted.PixelHeight - y)),
                    fullAreaHints, 2);
            }
        }
        // A final whole-image pass in both polarities. Codes from every stage accumulate in the
        // one set returned.
        ReadArea(source, fullAreaHints, 2);
        return codes.ToList();
    }

    /// <summary>
    /// A decoded page carries its number and the total page count; Error is null when codes were
    /// found.
    /// </summary>
    private sealed record DecodedPage(int Number, int Total, IReadOnlyList<string> Codes, string? Error);
}
