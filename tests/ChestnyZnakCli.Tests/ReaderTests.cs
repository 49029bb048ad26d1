/*
 * Runs the native reader executable from the PDF runtime folder as a child process in three modes:
 * "pdf", "labels" and "decode". It passes input on stdin and reads a little-endian binary stream
 * from stdout. Minimal PDFs are written by hand into a per-test temporary folder, and the decode
 * test builds a raw RGB pixel stream from a Data Matrix drawn with ZXing. Each test reads the
 * stream to its end to prove that no trailing bytes follow.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using ChestnyZnakCli;
using ZXing;
using ZXing.Datamatrix;

namespace ChestnyZnakCli.Tests;

/// <summary>The reader (001_part) run as a process, where the program finds it.</summary>
public class ReaderTests : IDisposable
{
    /// <summary>
    /// xUnit makes a fresh instance per test, so each test gets its own temporary folder, which
    /// Dispose deletes recursively.
    /// </summary>
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory();

    public void Dispose() => _folder.Delete(true);

    /// <summary>
    /// Starts reading stderr and copying stdout before writing stdin, so the child cannot stall on
    /// a full output pipe while the test is still writing. Closing stdin signals the end of input.
    /// </summary>
    private static (int ExitCode, byte[] Output, string Error) Run(byte[]? input, params string[] arguments)
    {
        var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, NativePdfRuntime.DirectoryName, NativePdfRuntime.ExecutableName))
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        using var process = Process.Start(info)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = new MemoryStream();
        var copy = process.StandardOutput.BaseStream.CopyToAsync(output);
        if (input is not null) process.StandardInput.BaseStream.Write(input);
        process.StandardInput.Close();
        copy.Wait();
        process.WaitForExit();
        return (process.ExitCode, output.ToArray(), error.Result);
    }

    /// <summary>A PDF of the given pages; /Im0 is a 2×2 grey image, /F1 Helvetica.</summary>
    private string WritePdf(params (int Width, int Height, string Content)[] pages)
    {
        // The object numbers are fixed: 1 is the catalog, 2 the page tree, 3 the font and 4 the
        // image. Page i is object 5+2i and its content stream is 6+2i, so two pages give kids 5
        // and 7 with contents 6 and 8.
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((_, i) => $"{5 + 2 * i} 0 R")) + $"] /Count {pages.Length} >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            "<< /Type /XObject /Subtype /Image /Width 2 /Height 2 /ColorSpace /DeviceGray /BitsPerComponent 8 /Length 4 >>\nstream\n\x00\xff\xff\x00\nendstream"
        };
        for (int i = 0; i < pages.Length; i++)
        {
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {pages[i].Width} {pages[i].Height}] /Contents {6 + 2 * i} 0 R /Resources << /Font << /F1 3 0 R >> /XObject << /Im0 4 0 R >> >> >>");
            // /Length uses the character count, which equals the byte count because the file is
            // written as Latin1.
            objects.Add($"<< /Length {pages[i].Content.Length} >>\nstream\n{pages[i].Content}\nendstream");
        }
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Count; i++)
        {
            // Each object's byte offset is recorded before it is appended, for the xref table.
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = pdf.Length;
        // Entry 0 is the free head with generation 65535, and each following line is a 10-digit
        // offset in the fixed 20-byte xref format.
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append(offset.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        var path = Path.Combine(_folder.FullName, Guid.NewGuid() + ".pdf");
        // Latin1 maps each char to one byte, keeping the image's raw bytes and the recorded
        // offsets exact.
        File.WriteAllBytes(path, Encoding.Latin1.GetBytes(pdf.ToString()));
        return path;
    }

    /// <summary>
    /// Reads a bitmap header of four int32 values and checks for 4 bytes per pixel with no row
    /// padding, then skips the pixels and returns only the size.
    /// </summary>
    private static (int Width, int Height) ReadBitmap(BinaryReader reader)
    {
        int width = reader.ReadInt32(), height = reader.ReadInt32(), stride = reader.ReadInt32(), length = reader.ReadInt32();
        Assert.Equal(width * 4, stride);
        Assert.Equal(stride * height, length);
        Assert.Equal(length, reader.ReadBytes(length).Length);
        return (width, height);
    }

    [Fact]
    public void PdfRendersEveryPageWholeOrCroppedToItsContent()
    {
        // Page 1 is blank: rendered whole at 150 dpi. Page 2 holds a small square: cropped to it
        // with 12 points around, at 300 dpi.
        var path = WritePdf((200, 100, ""), (300, 300, "0 0 0 rg 100 100 50 50 re f"));
        // Page 1 is 200×100 pt; at 150 dpi that is about 416.7×208.3 px, and 417×209 is expected.
        // Page 2's 50 pt square plus 12 pt on each side is 74 pt; at 300 dpi that is about 308.3
        // px, and 309×309 is expected.
        var (exitCode, output, error) = Run(null, "pdf", path);
        Assert.True(exitCode == 0, error);
        using var reader = new BinaryReader(new MemoryStream(output));
        Assert.Equal(2, reader.ReadInt32());
        Assert.Equal((417, 209), ReadBitmap(reader));
        Assert.Equal((309, 309), ReadBitmap(reader));
        // Ending exactly at the stream's length shows that nothing follows the last bitmap.
        Assert.Equal(output.Length, reader.BaseStream.Position);
    }

    [Fact]
    public void LabelsModeReadsFirstPageImagesTextAndSecondPageMark()
    {
        // Page 1 draws the image through the matrix "60 0 0 50 30 40", placing it from (30,40) to
        // (90,90), then writes "01" at (30,100). Page 2 holds only the text "7".
        var path = WritePdf((200, 150, "q 60 0 0 50 30 40 cm /Im0 Do Q BT /F1 10 Tf 30 100 Td (01) Tj ET"),
            (200, 150, "BT /F1 12 Tf 5 135 Td (7) Tj ET"));
        var (exitCode, output, error) = Run(null, "labels", path);
        Assert.True(exitCode == 0, error);
        using var reader = new BinaryReader(new MemoryStream(output));
        Assert.Equal(2, reader.ReadInt32());
        Assert.Equal(200, reader.ReadDouble());
        Assert.Equal(150, reader.ReadDouble());
        Assert.Equal(1, reader.ReadInt32());
        // The image bounds come back as left, bottom, right and top in points, rounded here to
        // three decimals.
        Assert.Equal(new[] { 30.0, 40, 90, 90 }, Enumerable.Range(0, 4).Select(_ => Math.Round(reader.ReadDouble(), 3)));
        Assert.Equal(2, reader.ReadInt32());
        var characters = Enumerable.Range(0, 2).Select(_ => (Code: reader.ReadInt32(), Left: reader.ReadDouble(), Bottom: reader.ReadDouble(), Right: reader.ReadDouble(), Top: reader.ReadDouble())).ToList();
        Assert.Equal("01", string.Concat(characters.Select(c => (char)c.Code)));
        // The first glyph's left edge may differ slightly from the text origin at 30, hence the
        // range.
        Assert.InRange(characters[0].Left, 29, 32);
        // The second page's text arrives as the integer 7 rather than as characters.
        Assert.Equal(7, reader.ReadInt32());
        // 150 pt at 300 dpi is exactly 625 px; 200 pt gives about 833.3 px and is expected as 833.
        Assert.Equal((833, 625), ReadBitmap(reader));
        Assert.Equal(output.Length, reader.BaseStream.Position);
    }

    [Fact]
    public void DecodeReadsDataMatrixBackWithGroupSeparator()
    {
        const string code = "0104607014000223215KCnWOE\u001d93dGVz";
        var matrix = new DataMatrixWriter().encode(code, BarcodeFormat.DATA_MATRIX, 0, 0);
        // Each module is drawn as 6×6 pixels, inside a quiet zone 4 modules wide on every side.
        const int module = 6, quiet = 4;
        int width = (matrix.Width + 2 * quiet) * module, height = (matrix.Height + 2 * quiet) * module;
        var input = new MemoryStream();
        using (var writer = new BinaryWriter(input, Encoding.Latin1, leaveOpen: true))
        {
            writer.Write(width);
            writer.Write(height);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    // Maps each pixel to module coordinates; anything in the quiet zone or outside
                    // the matrix is white. Pixels are written as 3 bytes each, with dark as all
                    // zeros.
                    int mx = x / module - quiet, my = y / module - quiet;
                    bool dark = mx >= 0 && my >= 0 && mx < matrix.Width && my < matrix.Height && matrix[mx, my];
                    writer.Write(dark ? new byte[3] : new byte[] { 255, 255, 255 });
                }
        }
        // The input is a width and height as int32 values, followed by the pixels row by row.
        var (exitCode, output, error) = Run(input.ToArray(), "decode");
        Assert.True(exitCode == 0, error);
        using var reader = new BinaryReader(new MemoryStream(output));
        Assert.Equal(1, reader.ReadInt32());
        // Each decoded code comes as an int32 length followed by that many Latin1 bytes.
        Assert.Equal(code, Encoding.Latin1.GetString(reader.ReadBytes(reader.ReadInt32())));
        Assert.Equal(output.Length, reader.BaseStream.Position);
    }

    [Fact]
    public void DecodeRefusesShortPixelStream()
    {
        // The header promises 4×4 pixels, which is 48 bytes, but only 10 follow. The reader must
        // exit with 1, write nothing to stdout, and print EndOfStreamException's default message.
        var input = new byte[8 + 10];
        BitConverter.GetBytes(4).CopyTo(input, 0);
        BitConverter.GetBytes(4).CopyTo(input, 4);
        var (exitCode, output, error) = Run(input, "decode");
        Assert.Equal(1, exitCode);
        Assert.Empty(output);
        Assert.Equal(new EndOfStreamException().Message, error.Trim());
    }
}
