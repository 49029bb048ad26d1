/*
 * Runs a native helper executable in one of three modes and exchanges fixed-layout binary records
 * with it over its standard streams. Start launches it with a mode word and an optional absolute
 * file path, and Stop kills its process tree. Each public method feeds or closes standard input
 * and drains standard error in the background. It reads standard output strictly in protocol order
 * through the exact-length read helpers, and a linked cancellation token kills the child so that a
 * pending read fails. After the output is consumed it waits for exit and reports a nonzero exit
 * code together with the captured error text.
 */
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Media.Imaging;

namespace ChestnyZnakCli;

public static class NativeBarcodeProcess
{
    /// <summary>
    /// Resolves the executable under the application's base directory and redirects all three
    /// streams. Callers must therefore close or write standard input themselves. The file path is
    /// made absolute so the argument does not depend on the child's working directory.
    /// </summary>
    private static Process Start(string mode, string? path = null)
    {
        string executable = Path.Combine(AppContext.BaseDirectory, NativePdfRuntime.DirectoryName, NativePdfRuntime.ExecutableName);
        if (!File.Exists(executable))
            throw new FileNotFoundException("Файл C++ OCR не найден.");
        var info = new ProcessStartInfo(executable)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true
        };
        info.ArgumentList.Add(mode);
        if (path is not null) info.ArgumentList.Add(Path.GetFullPath(path));
        return Process.Start(info) ?? throw new IOException("Не удалось запустить C++ OCR.");
    }

    /// <summary>
    /// Kills the whole process tree only while it is still running. Errors for an already-gone
    /// process or a failed kill are swallowed, so this can run from cancellation callbacks and
    /// error paths without throwing.
    /// </summary>
    private static void Stop(Process process)
    {
        try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception) { }
    }

    /// <summary>
    /// ReadExactlyAsync throws EndOfStreamException if the child closes output early. BitConverter
    /// decodes in the host's byte order, so the child must write in that same order.
    /// </summary>
    private static async Task<int> ReadIntAsync(Stream stream, CancellationToken token)
    {
        var bytes = new byte[4];
        await stream.ReadExactlyAsync(bytes, token);
        return BitConverter.ToInt32(bytes);
    }

    private static async Task<double> ReadDoubleAsync(Stream stream, CancellationToken token)
    {
        var bytes = new byte[8];
        await stream.ReadExactlyAsync(bytes, token);
        return BitConverter.ToDouble(bytes);
    }

    /// <summary>
    /// Expects, in order: a page number, width and height as doubles, then an image count with four
    /// doubles per image. Next come a character count with one code point and four doubles per
    /// character, then five ints describing a BGRA draft followed by its pixel bytes. The whole
    /// call is limited to 30 seconds.
    /// </summary>
    public static async Task<PdfLabelPage> ReadLabelPageAsync(string path, CancellationToken token)
    {
        using var process = Start("labels", path);
        // This mode reads nothing, so closing input gives the child end-of-file at once.
        process.StandardInput.Close();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
        linked.CancelAfter(TimeSpan.FromSeconds(30));
        using var registration = linked.Token.Register(() => Stop(process));
        // Standard error is read concurrently so the child cannot stall on a full error pipe. It
        // is awaited only when the exit code is nonzero.
        var error = process.StandardError.ReadToEndAsync(token);
        var stream = process.StandardOutput.BaseStream;
        var pageNumber = await ReadIntAsync(stream, linked.Token);
        var width = await ReadDoubleAsync(stream, linked.Token);
        var height = await ReadDoubleAsync(stream, linked.Token);
        if (pageNumber < 1 || pageNumber > 100_000 || width is < 20 or > 850 || height is < 20 or > 850)
            throw new InvalidDataException("C++ OCR вернул неверную страницу PDF.");

        var imageCount = await ReadIntAsync(stream, linked.Token);
        if (imageCount is < 0 or > 1000) throw new InvalidDataException("C++ OCR вернул неверное число изображений.");
        var images = new List<PdfImageBounds>(imageCount);
        for (var image = 0; image < imageCount; image++)
        {
            var x = await ReadDoubleAsync(stream, linked.Token);
            var top = await ReadDoubleAsync(stream, linked.Token);
            var right = await ReadDoubleAsync(stream, linked.Token);
            var bottom = await ReadDoubleAsync(stream, linked.Token);
            images.Add(new PdfImageBounds(x, top, right, bottom));
        }

        var characterCount = await ReadIntAsync(stream, linked.Token);
        if (characterCount is < 0 or > 20_000)
            throw new InvalidDataException("C++ OCR вернул неверное число символов PDF.");
        var characters = new List<PdfTextChar>(characterCount);
        for (var index = 0; index < characterCount; index++)
        {
            var unicode = await ReadIntAsync(stream, linked.Token);
            var x = await ReadDoubleAsync(stream, linked.Token);
            var top = await ReadDoubleAsync(stream, linked.Token);
            var right = await ReadDoubleAsync(stream, linked.Token);
            var bottom = await ReadDoubleAsync(stream, linked.Token);
            characters.Add(new PdfTextChar(unicode, x, top, right, bottom));
        }

        var renderedPage = await ReadIntAsync(stream, linked.Token);
        var renderedWidth = await ReadIntAsync(stream, linked.Token);
        var renderedHeight = await ReadIntAsync(stream, linked.Token);
        var renderedStride = await ReadIntAsync(stream, linked.Token);
        var renderedLength = await ReadIntAsync(stream, linked.Token);
        // Stride must equal width times 4 and length must equal stride times height. For example,
        // width 1000 and height 1400 need stride 4000 and length 5,600,000. The long casts keep
        // these products from overflowing int.
        if (renderedWidth is < 1 || renderedHeight is < 1 || (long)renderedWidth * renderedHeight > 25_000_000 ||
            renderedStride != renderedWidth * 4 || (long)renderedStride * renderedHeight != renderedLength)
            throw new InvalidDataException("C++ OCR вернул неверный драфт страницы.");
        var rendered = new byte[renderedLength];
        await stream.ReadExactlyAsync(rendered, linked.Token);
        var draft = BitmapSource.Create(renderedWidth, renderedHeight, 300, 300,
            System.Windows.Media.PixelFormats.Bgra32, null, rendered, renderedStride);
        // Freezing makes the bitmap immutable so it can be used on other threads.
        draft.Freeze();
        await process.WaitForExitAsync(linked.Token);
        if (process.ExitCode != 0) throw new IOException("C++ OCR вернул ошибку: " + await error);
        return new PdfLabelPage(draft, pageNumber, width, height, images, characters, renderedPage);
    }

    /// <summary>
    /// Streams pages lazily: a page count, then for each page four ints (width, height, stride,
    /// length) and its BGRA pixels. The deadline gives the child 30 seconds before the count and 30
    /// seconds for each page. It becomes infinite while the consumer holds a yielded page, so a
    /// slow consumer never kills the child, and the final exit gets 5 seconds.
    /// </summary>
    public static async IAsyncEnumerable<RenderedPdfPage> RenderPdfAsync(string path,
        [EnumeratorCancellation] CancellationToken token)
    {
        using var process = Start("pdf", path);
        process.StandardInput.Close();
        var error = process.StandardError.ReadToEndAsync(token);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        using var cancellation = deadline.Token.Register(() => Stop(process));

        // Kills the child first so its error stream reaches end and the await can finish. Any
        // failure while reading that text becomes an empty detail.
        async Task<IOException> OutputEndedAsync(EndOfStreamException exception)
        {
            Stop(process);
            string details;
            try { details = (await error).Trim(); }
            catch { details = string.Empty; }
            return new IOException("C++ OCR прервал вывод страниц PDF" +
                (details.Length > 0 ? ": " + details : "."), exception);
        }

        // Turns an early end of output into an IOException carrying the child's error text.
        async Task<int> ReadPageIntAsync(Stream source)
        {
            try { return await ReadIntAsync(source, deadline.Token); }
            catch (EndOfStreamException exception) { throw await OutputEndedAsync(exception); }
        }

        async Task ReadPageBytesAsync(Stream source, byte[] buffer)
        {
            try { await source.ReadExactlyAsync(buffer, deadline.Token); }
            catch (EndOfStreamException exception) { throw await OutputEndedAsync(exception); }
        }

        deadline.CancelAfter(TimeSpan.FromSeconds(30));
        var stream = process.StandardOutput.BaseStream;
        int pageCount = await ReadPageIntAsync(stream);
        if (pageCount is < 1 or > 100_000) throw new InvalidDataException("C++ OCR вернул неверное число страниц.");
        for (var expectedPage = 0; expectedPage < pageCount; expectedPage++)
        {
            // CancelAfter reschedules the existing timer, so each page gets a fresh 30-second
            // window.
            deadline.CancelAfter(TimeSpan.FromSeconds(30));
            var width = await ReadPageIntAsync(stream);
            var height = await ReadPageIntAsync(stream);
            var stride = await ReadPageIntAsync(stream);
            var length = await ReadPageIntAsync(stream);
            if (width < 1 || height < 1 ||
                (long)width * height > 25_000_000 || stride != width * 4 || (long)stride * height != length)
                throw new InvalidDataException("C++ OCR вернул неверный размер страницы PDF.");
            var pixels = new byte[length];
            await ReadPageBytesAsync(stream, pixels);
            // The timer is stopped before yielding so time spent by the consumer does not count
            // against the child.
            deadline.CancelAfter(Timeout.InfiniteTimeSpan);
            var image = BitmapSource.Create(width, height, 300, 300,
                System.Windows.Media.PixelFormats.Bgra32, null, pixels, stride);
            image.Freeze();
            yield return new RenderedPdfPage(image, expectedPage + 1, pageCount);
        }

        deadline.CancelAfter(TimeSpan.FromSeconds(5));
        await process.WaitForExitAsync(deadline.Token);
        if (process.ExitCode != 0) throw new IOException("C++ OCR вернул ошибку: " + await error);
    }

    /// <summary>
    /// Sends width and height as ints, followed by tightly packed Bgr24 rows, then closes input. It
    /// then reads a code count and, for each code, a length-prefixed byte string. A 2000 by 1500
    /// photo is sent as 9,000,000 pixel bytes after the 8-byte header. The whole exchange is
    /// limited to 8 seconds.
    /// </summary>
    public static async Task<IReadOnlyList<string>> DecodeAsync(BitmapSource image, CancellationToken token)
    {
        var pixelSource = new FormatConvertedBitmap(image, System.Windows.Media.PixelFormats.Bgr24, null, 0);
        int width = pixelSource.PixelWidth, height = pixelSource.PixelHeight;
        if ((long)width * height > 40_000_000) throw new InvalidDataException("Фотография слишком велика.");
        // checked throws OverflowException instead of wrapping. Under the 40,000,000-pixel limit,
        // the byte count is at most 120,000,000, which fits in an int.
        var pixels = new byte[checked(width * height * 3)];
        pixelSource.CopyPixels(pixels, width * 3, 0);
        using var process = Start("decode");

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
        linked.CancelAfter(TimeSpan.FromSeconds(8));
        using var registration = linked.Token.Register(() => Stop(process));
        var error = process.StandardError.ReadToEndAsync(token);
        var stream = process.StandardInput.BaseStream;
        await stream.WriteAsync(BitConverter.GetBytes(width), linked.Token);
        await stream.WriteAsync(BitConverter.GetBytes(height), linked.Token);
        await stream.WriteAsync(pixels, linked.Token);
        // Closing input signals the end of the image, and the child needs it before it writes
        // results.
        stream.Close();

        stream = process.StandardOutput.BaseStream;
        var count = await ReadIntAsync(stream, linked.Token);
        if (count is < 0 or > 10000) throw new InvalidDataException("C++ OCR вернул неверное число кодов.");
        // Ordinal set drops codes reported more than once. The returned list follows set
        // enumeration order, not the child's output order.
        var results = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < count; index++)
        {
            int size = await ReadIntAsync(stream, linked.Token);
            if (size is < 1 or > 4096) throw new InvalidDataException("C++ OCR вернул неверный код.");
            var value = new byte[size];
            await stream.ReadExactlyAsync(value, linked.Token);
            // Latin1 maps each byte to exactly one char, so all byte values 0 to 255 survive. Only
            // a single leading 0x1D character is removed, and later ones stay in the text.
            string text = Encoding.Latin1.GetString(value);
            if (text.StartsWith('\x1d')) text = text[1..];
            results.Add(text);
        }
        await process.WaitForExitAsync(linked.Token);
        if (process.ExitCode != 0) throw new IOException("C++ OCR вернул ошибку: " + await error);
        return results.ToList();
    }
}
