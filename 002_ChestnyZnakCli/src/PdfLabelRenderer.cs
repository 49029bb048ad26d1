/*
 * Turns a PDF label page into an editable label layout. It reads the page geometry, text
 * characters and a rendered bitmap through NativeBarcodeProcess, then tries near-square images
 * from largest to smallest and takes the first whose decoded or printed "(01)" GTIN is usable. PDF
 * points, with origin at the bottom left, become millimetres from the top left. The caption,
 * DataMatrix and an optional page number become layout elements, their areas are painted white in
 * the bitmap, and that PNG is inserted first as a full-page image before the layout is validated.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace ChestnyZnakCli;

public sealed record PdfLabelImportResult(LabelLayoutSettings Layout, int PageCount, bool CaptionReplaced);

public static class PdfLabelImporter
{
    /// <summary>
    /// A point is 1/72 inch, so 72 pt gives 25.4 mm; for example 283.46 pt is about 100 mm.
    /// </summary>
    private const double MmPerPt = 25.4 / 72.0;

    public static async Task<PdfLabelImportResult> ImportAsync(string path, CancellationToken token)
    {
        var page = await NativeBarcodeProcess.ReadLabelPageAsync(path, token);
        double widthMm = page.WidthPt * MmPerPt;
        double heightMm = page.HeightPt * MmPerPt;
        // Both sides must lie between 10 and 300 mm, which is about 28.3 to 850 pt.
        if (widthMm is < 10 or > 300 || heightMm is < 10 or > 300)
            throw new InvalidOperationException("Размер PDF-этикетки должен быть от 10 до 300 мм.");
        // Candidates have sides of 25 to 200 pt (about 8.8 to 70.6 mm) and a width/height ratio of
        // 0.78 to 1.22. They are sorted by area, largest first, so the loop below tries the
        // biggest image first.
        var matrices = page.Images
            .Where(image =>
            {
                double width = image.RightPt - image.LeftPt;
                double height = image.TopPt - image.BottomPt;
                if (width is < 25 or > 200 || height is < 25 or > 200) return false;
                double ratio = width / height;
                return ratio is >= 0.78 and <= 1.22;
            })
            .OrderByDescending(image => (image.RightPt - image.LeftPt) * (image.TopPt - image.BottomPt))
            .ToList();
        if (matrices.Count == 0) throw new InvalidOperationException("В PDF не найдено изображение DataMatrix.");
        PdfImageBounds? matrix = null;
        var gtin = string.Empty;
        var caption = new List<PdfTextChar>();
        foreach (var image in matrices)
        {
            var nearby = CaptionChars(page, image);
            var visibleGtin = ExtractPrintedGtin(nearby);
            var decodedGtin = await DecodeGtinAsync(page, image, token);
            // Skips the image when both GTINs were found and disagree, or when neither was found.
            // If only one was found, that one is used, and the decoded GTIN wins when both are
            // present.
            if (visibleGtin.Length == 14 && decodedGtin.Length == 14 && visibleGtin != decodedGtin)
                continue;
            if (visibleGtin.Length != 14 && decodedGtin.Length != 14)
                continue;
            matrix = image;
            gtin = decodedGtin.Length == 14 ? decodedGtin : visibleGtin;
            caption = nearby;
            break;
        }
        if (matrix is null)
            throw new InvalidOperationException("В PDF-этикетке не найден считываемый DataMatrix с подписью GTIN.");
        var layout = new LabelLayoutSettings
        {
            Name = Path.GetFileNameWithoutExtension(path),
            WidthMm = Math.Round(widthMm, 2),
            HeightMm = Math.Round(heightMm, 2),
            SourceGtin = gtin,
            Elements = []
        };
        var eraseRegions = new List<Rect>();
        double matrixX = matrix.LeftPt * MmPerPt;
        // Y is flipped: distance from the page top is HeightPt minus TopPt.
        double matrixY = (page.HeightPt - matrix.TopPt) * MmPerPt, matrixWidth = (matrix.RightPt - matrix.LeftPt) * MmPerPt, matrixHeight = (matrix.TopPt - matrix.BottomPt) * MmPerPt;
        // Pads 0.35 mm on every side, so width and height grow by 0.7 mm.
        AddEraseRegion(eraseRegions, layout, matrixX - 0.35, matrixY - 0.35, matrixWidth + 0.7, matrixHeight + 0.7);
        if (caption.Count > 0)
        {
            double left = caption.Min(x => x.LeftPt) * MmPerPt;
            double top = (page.HeightPt - caption.Max(x => x.TopPt)) * MmPerPt;
            double right = caption.Max(x => x.RightPt) * MmPerPt;
            double bottom = (page.HeightPt - caption.Min(x => x.BottomPt)) * MmPerPt;
            // Padding is 0.4 mm left and right, 0.25 mm above and 0.35 mm below.
            AddEraseRegion(eraseRegions, layout, left - 0.4, top - 0.25, right - left + 0.8, bottom - top + 0.6);
            // The caption box is at least as wide as the matrix and at least 5.5 mm tall, capped
            // at the space left to the page edge.
            double captionWidth = Math.Min(layout.WidthMm - left, Math.Max(right - left + 0.8, matrixWidth));
            double captionHeight = Math.Min(layout.HeightMm - top, Math.Max(bottom - top + 0.7, 5.5));
            // Digit glyph heights are converted at 96/72 px per pt, averaged, and clamped to 6–10.
            // For example, 6 pt digits give 8 px; with no digits the value is 7.
            double captionFontPixels = Math.Clamp(caption
                .Where(ch => ch.CodePoint is >= '0' and <= '9')
                .Select(ch => (ch.TopPt - ch.BottomPt) * 96.0 / 72.0)
                .DefaultIfEmpty(7)
                .Average(), 6, 10);
            layout.Elements.Add(new LabelElementSetting(ZplElementKind.Text, "Подпись GTIN", true, "", left, top, captionWidth, captionHeight, captionFontPixels) { HorizontalTextAlignment = ZplHorizontalAlignment.Left });
        }
        // Keeps the element square, using the smaller side and never running past the right or
        // bottom page edge.
        double matrixSize = Math.Min(Math.Min(matrixWidth, matrixHeight), Math.Min(layout.WidthMm - matrixX, layout.HeightMm - matrixY));
        layout.Elements.Add(new LabelElementSetting(ZplElementKind.DataMatrix, "DataMatrix", true, "", matrixX, matrixY, matrixSize, matrixSize, 0));
        if (page.TotalPages > 1 && page.SecondPageCornerNumber == 2)
        {
            // Looks near the top-left corner: within min(45 pt, 30% of width) from the left and
            // within 20 pt of the top, ignoring whitespace.
            var number = page.TextChars
                .Where(ch => ch.LeftPt >= 0 && ch.LeftPt < Math.Min(45, page.WidthPt * 0.3)
                    && page.HeightPt - ch.TopPt >= 0 && page.HeightPt - ch.TopPt < 20
                    && !char.IsWhiteSpace((char)ch.CodePoint))
                .ToList();
            // Matches only when the corner holds exactly one character and it is '1'. That digit
            // is then replaced by a bold sequence element of at most 8×6 mm, with font pixels
            // clamped to 9–15.
            if (number is [{ CodePoint: '1' } n])
            {
                double left = n.LeftPt * MmPerPt;
                double top = (page.HeightPt - n.TopPt) * MmPerPt;
                double width = (n.RightPt - n.LeftPt) * MmPerPt;
                double height = (n.TopPt - n.BottomPt) * MmPerPt;
                AddEraseRegion(eraseRegions, layout, left - 0.4, top - 0.4, width + 0.8, height + 0.8);
                layout.Elements.Add(new LabelElementSetting(LabelLayoutSettings.SeqKey, "Номер страницы", true, "", left, top, Math.Min(8, layout.WidthMm - left), Math.Min(6, layout.HeightMm - top), Math.Clamp((n.TopPt - n.BottomPt) * 96.0 / 72.0, 9, 15)) { Bold = true });
            }
        }
        // All erase regions must be collected before encoding, because the PNG is built once from
        // the finished list.
        var pngBytes = EncodeSanitizedPng(page.Image, layout, eraseRegions);
        layout.Elements.Insert(0, new LabelElementSetting(ZplElementKind.Image, "Изображение этикетки", true, "", 0, 0, layout.WidthMm, layout.HeightMm, 0) { ImageData = "data:image/png;base64," + Convert.ToBase64String(pngBytes) });
        LabelLayoutStore.Validate(layout);
        return new PdfLabelImportResult(layout, page.TotalPages, caption.Count > 0);
    }

    /// <summary>
    /// Clamps the rectangle to the page in millimetres and keeps at least 0.1 mm of width and
    /// height. For example, x = -0.35 becomes 0.
    /// </summary>
    private static void AddEraseRegion(List<Rect> regions, LabelLayoutSettings layout, double x, double y, double width, double height)
    {
        double left = Math.Clamp(x, 0, layout.WidthMm - 0.1), top = Math.Clamp(y, 0, layout.HeightMm - 0.1);
        double right = Math.Clamp(x + width, left + 0.1, layout.WidthMm), bottom = Math.Clamp(y + height, top + 0.1, layout.HeightMm);
        regions.Add(new Rect(left, top, right - left, bottom - top));
    }

    /// <summary>
    /// Takes printable ASCII characters within 5 pt horizontally of the image whose top lies from 2
    /// pt above to 28 pt below the image bottom. If the joined text contains "(01)", it returns the
    /// non-space characters on lines from 1 pt above to 17 pt below the line where "(01)" starts;
    /// otherwise it returns an empty list.
    /// </summary>
    private static List<PdfTextChar> CaptionChars(PdfLabelPage page, PdfImageBounds image)
    {
        double imageBottomTop = page.HeightPt - image.BottomPt;
        var nearby = page.TextChars.Where(ch => ch.CodePoint is >= 0x20 and <= 0x7E
            && ch.RightPt >= image.LeftPt - 5 && ch.LeftPt <= image.RightPt + 5
            && page.HeightPt - ch.TopPt >= imageBottomTop - 2 && page.HeightPt - ch.TopPt <= imageBottomTop + 28).ToList();
        string text = new string(nearby.Select(ch => (char)ch.CodePoint).ToArray());
        int index = text.IndexOf("(01)", StringComparison.Ordinal);
        if (index < 0) return [];
        // Each character contributes one char to text, so the string index also indexes nearby.
        double firstLineTop = page.HeightPt - nearby[index].TopPt;
        return nearby.Where(ch => page.HeightPt - ch.TopPt >= firstLineTop - 1
            && page.HeightPt - ch.TopPt <= firstLineTop + 17 && !char.IsWhiteSpace((char)ch.CodePoint)).ToList();
    }

    private static string ExtractPrintedGtin(IReadOnlyList<PdfTextChar> chars)
    {
        var text = new string(chars.Select(ch => (char)ch.CodePoint).ToArray());
        // Allows any non-digits between "(01)" and the 14 digits. Returns "" when there is no
        // match.
        var match = System.Text.RegularExpressions.Regex.Match(text, @"\(01\)[^0-9]*([0-9]{14})", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        return match.Success ? match.Groups[1].Value : "";
    }

    private static async Task<string> DecodeGtinAsync(PdfLabelPage page, PdfImageBounds image, CancellationToken token)
    {
        // Maps the point bounds onto the rendered bitmap's pixels with a 3 px margin, clamped to
        // the bitmap.
        int x = Math.Max(0, (int)Math.Floor(image.LeftPt / page.WidthPt * page.Image.PixelWidth) - 3);
        int y = Math.Max(0, (int)Math.Floor((page.HeightPt - image.TopPt) / page.HeightPt * page.Image.PixelHeight) - 3);
        int right = Math.Min(page.Image.PixelWidth, (int)Math.Ceiling(image.RightPt / page.WidthPt * page.Image.PixelWidth) + 3);
        int bottom = Math.Min(page.Image.PixelHeight, (int)Math.Ceiling((page.HeightPt - image.BottomPt) / page.HeightPt * page.Image.PixelHeight) + 3);
        var cropped = new CroppedBitmap(page.Image, new System.Windows.Int32Rect(x, y, right - x, bottom - y));
        var values = DataMatrixFileReader.Decode(cropped, token);
        // The native decoder is called only when the in-process decoder returns nothing.
        if (values.Count == 0) values = await NativeBarcodeProcess.DecodeAsync(cropped, token);
        foreach (var value in values)
        {
            // Accepts application identifier 01 at the start of a value or after a GS (0x1D)
            // separator. The first value that matches supplies the GTIN.
            var match = System.Text.RegularExpressions.Regex.Match(value, @"(?:^|\x1D)01([0-9]{14})", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            if (match.Success) return match.Groups[1].Value;
        }
        return "";
    }

    private static byte[] EncodeSanitizedPng(BitmapSource bitmap, LabelLayoutSettings layout, IReadOnlyList<Rect> regions)
    {
        // checked turns an oversized stride or buffer length into an OverflowException instead of
        // a wrapped size.
        int width = bitmap.PixelWidth, height = bitmap.PixelHeight, stride = checked(width * 4);
        var pixels = new byte[checked(stride * height)];
        bitmap.CopyPixels(pixels, stride, 0);
        foreach (var region in regions)
        {
            // Region millimetres scale to pixels by the ratio to the layout size, using floor for
            // the start and ceiling for the end so edge pixels are covered.
            int left = Math.Clamp((int)Math.Floor(region.Left / layout.WidthMm * width), 0, width);
            int top = Math.Clamp((int)Math.Floor(region.Top / layout.HeightMm * height), 0, height);
            int right = Math.Clamp((int)Math.Ceiling(region.Right / layout.WidthMm * width), left, width);
            int bottom = Math.Clamp((int)Math.Ceiling(region.Bottom / layout.HeightMm * height), top, height);
            for (int yy = top; yy < bottom; yy++)
                for (int xx = left; xx < right; xx++)
                {
                    // Sets B, G, R and alpha to 255, giving opaque white.
                    int i = yy * stride + xx * 4; pixels[i] = pixels[i + 1] = pixels[i + 2] = pixels[i + 3] = 255;
                }
        }
        // The PNG is tagged as 300 DPI.
        var source = BitmapSource.Create(width, height, 300, 300, System.Windows.Media.PixelFormats.Bgra32, null, pixels, stride);
        source.Freeze();
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }
}
