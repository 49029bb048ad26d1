/*
 * Reads invoice data from a PDF by rendering each page to a bitmap and running Windows OCR on it.
 * It keeps both the page text and each word's position as fractions of the rendered page. The
 * joined, normalized text decides the layout. When it matches the acti pattern, parties come from
 * ReadTorgParties and product rows are rebuilt from word positions in fixed column bands.
 * Otherwise parties, products and the number come from regular expressions over the text. A
 * missing Seller.Inn, Buyer.Inn, Buyer.Address or an empty product list adds a warning to the
 * result instead of throwing.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace ChestnyZnakCli;
public static class UpdPdfImporter
{
    /// <summary>
    /// Every pattern in this class is matched case-insensitively with invariant culture.
    /// </summary>
    private static readonly RegexOptions Rx = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    public static async Task<UpdPdfImportResult> ReadAsync(string path)
    {
        var file = new FileInfo(path);
        if (!file.Exists)
            throw new FileNotFoundException(j.daltedor.actc(), path);
        // Files over 50 MiB (52,428,800 bytes) are rejected before the PDF is opened.
        if (file.Length > 50L * 1024 * 1024)
            throw new InvalidOperationException(j.daltedor.actd());
        var textParts = new List<string>();
        var ocrWords = new List<PdfOcrWord>();
        // Any failure while loading, rendering or recognizing that is not already an
        // InvalidOperationException is wrapped in one. The page-count check and a missing OCR
        // engine throw that type directly, so callers see only InvalidOperationException from this
        // block.
        try
        {
            var storageFile = await Windows.Storage.StorageFile.GetFileFromPathAsync(file.FullName);
            var pdf = await PdfDocument.LoadFromFileAsync(storageFile);
            if (pdf.PageCount > 100)
                throw new InvalidOperationException(j.daltedor.acte());
            // The OCR engine uses the current user's profile languages. If none is available, the
            // import stops.
            var engine = OcrEngine.TryCreateFromUserProfileLanguages()
                ?? throw new InvalidOperationException(j.daltedor.actf());
            for (uint index = 0; index < pdf.PageCount; index++)
            {
                using var page = pdf.GetPage(index);
                double longestSide = Math.Max(page.Size.Width, page.Size.Height);
                // The scale keeps the longer side 20 pixels under OcrEngine.MaxImageDimension and
                // never enlarges past 3x. A 595 by 842 page at scale 3 renders at 1785 by 2526
                // pixels. Math.Max(1, ...) guards against a page with zero size.
                double scale = Math.Min(3.0, (OcrEngine.MaxImageDimension - 20) / Math.Max(1, longestSide));
                var options = new PdfPageRenderOptions { DestinationWidth = (uint)Math.Max(1, Math.Round(page.Size.Width * scale)), DestinationHeight = (uint)Math.Max(1, Math.Round(page.Size.Height * scale)) };
                using var memory = new InMemoryRandomAccessStream();
                await page.RenderToStreamAsync(memory, options);
                // Rewinds the stream so the decoder reads the rendered image from its start.
                memory.Seek(0);
                var decoder = await BitmapDecoder.CreateAsync(memory);
                using var image = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
                var ocr = await engine.RecognizeAsync(image);
                textParts.Add(ocr.Text);
                foreach (var word in ocr.Lines.SelectMany(line => line.Words))
                {
                    var r = word.BoundingRect;
                    // Each bounding box is divided by the rendered size, so positions are 0-to-1
                    // fractions of the page whatever the scale. ReadTorgProducts relies on these
                    // fractions.
                    ocrWords.Add(new PdfOcrWord((int)index, word.Text, r.X / options.DestinationWidth, r.Y / options.DestinationHeight, r.Width / options.DestinationWidth, r.Height / options.DestinationHeight));
                }
            }
        }
        catch (Exception exception) when (exception is not InvalidOperationException) { throw new InvalidOperationException(j.daltedor.actg(), exception); }
        string text = Normalize(string.Join(j.daltedor.rmc(), textParts));
        // Text with fewer than 80 letters and digits in total is treated as unreadable.
        if (text.Count(char.IsLetterOrDigit) < 80)
            throw new InvalidOperationException(j.daltedor.acth());
        bool isTorg12 = Regex.IsMatch(text, j.daltedor.acti(), Rx);
        // For the acti layout, one scan yields both parties. Otherwise ReadParty runs once per
        // party with its own start and end labels.
        var torgParties = isTorg12 ? ReadTorgParties(text) : (UpdPdfParty.Empty, UpdPdfParty.Empty);
        var result = new UpdPdfImportResult
        {
            RawText = text,
            SourceKind = isTorg12 ? j.daltedor.tlb() : j.daltedor.zef(),
            IsInvoiceAndTransfer = Regex.IsMatch(text, j.daltedor.actj(), Rx),
            Seller = isTorg12 ? torgParties.Item1 : ReadParty(text, j.daltedor.vtm(), j.daltedor.actk(), j.daltedor.tqw()),
            Buyer = isTorg12 ? torgParties.Item2 : ReadParty(text, j.daltedor.actk(), j.daltedor.actl(), j.daltedor.tqx())
        };
        // The number and date are filled into the result after it is built.
        ReadNumberAndDate(text, result, isTorg12);
        result.Products.AddRange(isTorg12 ? ReadTorgProducts(ocrWords) : ReadProducts(text));
        if (string.IsNullOrWhiteSpace(result.Seller.Inn)) result.Warnings.Add(j.daltedor.actm());
        if (string.IsNullOrWhiteSpace(result.Buyer.Inn)) result.Warnings.Add(j.daltedor.actn());
        if (string.IsNullOrWhiteSpace(result.Buyer.Address)) result.Warnings.Add(j.daltedor.acto());
        if (result.Products.Count == 0) result.Warnings.Add(j.daltedor.actp());
        return result;
    }
    private static string Normalize(string value)
        => value.Replace('\u00A0', ' ').Replace(j.daltedor.zbj(), j.daltedor.rmc()).Replace('\r', '\n');

    private static UpdPdfParty ReadParty(string text, string startLabel, string endLabel, string innKind)
    {
        // The party block starts at the start-label match, or at the beginning of the text if
        // there is none. It ends at the end-label match found after that start, or after at most
        // 2500 characters.
        var start = Regex.Match(text, j.daltedor.zcu() + startLabel + j.daltedor.zcv(), Rx);
        int begin = start.Success ? start.Index : 0;
        var end = Regex.Match(text[(begin + Math.Min(start.Length, text.Length - begin))..], j.daltedor.zcw() + endLabel + j.daltedor.zcx(), Rx);
        int endIndex = end.Success ? start.Length + end.Index : Math.Min(2500, text.Length - begin);
        string block = text.Substring(begin, Math.Max(0, Math.Min(endIndex, text.Length - begin)));
        // The pattern containing innKind is tried first and the generic zda pattern second. Any
        // field left unmatched becomes the ple string.
        var inn = Regex.Match(block, j.daltedor.zcy() + innKind + j.daltedor.zcz(), Rx);
        if (!inn.Success)
            inn = Regex.Match(block, j.daltedor.zda(), Rx);
        var kpp = Regex.Match(block, j.daltedor.zdb(), Rx);
        return new UpdPdfParty(start.Success ? Clean(start.Groups[j.daltedor.qqa()].Value) : j.daltedor.ple(),
            inn.Success ? inn.Groups[j.daltedor.sqw()].Value : j.daltedor.ple(), inn.Success ? inn.Groups[j.daltedor.srg()].Value : j.daltedor.ple(),
            kpp.Success ? Clean(kpp.Groups[j.daltedor.zdc()].Value) : j.daltedor.ple());
    }
    private static (UpdPdfParty, UpdPdfParty) ReadTorgParties(string text)
    {
        var parties = new List<UpdPdfParty>();
        var seenInns = new HashSet<string>(StringComparer.Ordinal);
        // Each zdd match is a candidate party. A repeated inn is skipped, so the first two
        // distinct matches become seller and buyer, and a missing one becomes UpdPdfParty.Empty.
        var matches = Regex.Matches(text, j.daltedor.zdd(), Rx);
        for (int index = 0; index < matches.Count; index++)
        {
            var match = matches[index];
            string inn = match.Groups[j.daltedor.sqw()].Value;
            if (!seenInns.Add(inn))
                continue;
            int nextStart = index + 1 < matches.Count ? matches[index + 1].Index : text.Length;
            // The address is searched only in the text between this match and the next one, capped
            // at 1000 characters. A next match 1500 characters later still gives a 1000-character
            // window.
            int length = Math.Min(1000, Math.Max(0, nextStart - (match.Index + match.Length)));
            var address = Regex.Match(text.Substring(match.Index + match.Length, length), j.daltedor.zde(), Rx);
            parties.Add(new UpdPdfParty(ShortLegalForm(Clean(match.Groups[j.daltedor.qqa()].Value)), inn, j.daltedor.ple(),
                address.Success ? Clean(Regex.Replace(address.Groups[j.daltedor.zdf()].Value, j.daltedor.zdg(), j.daltedor.prn(), Rx)) : j.daltedor.ple()));
        }
        return (parties.ElementAtOrDefault(0) ?? UpdPdfParty.Empty, parties.ElementAtOrDefault(1) ?? UpdPdfParty.Empty);
    }
    private static void ReadNumberAndDate(string text, UpdPdfImportResult result, bool isTorg12)
    {
        if (isTorg12)
        {
            // A match here sets the number and returns even if its date fails to parse. Without a
            // match, the zdi and then the zdj patterns are tried, as for other documents.
            var torg = Regex.Match(text, j.daltedor.zdh(), Rx);
            if (torg.Success)
            {
                result.Number = Clean(torg.Groups[j.daltedor.qpu()].Value);
                // Slashes become dots before exact parsing with the scr format, so slash and dot
                // forms are parsed the same way. An unparsable date leaves result.Date unchanged.
                if (DateTime.TryParseExact(torg.Groups[j.daltedor.uqx()].Value.Replace('/', '.'), j.daltedor.scr(),
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate))
                    result.Date = parsedDate;
                return;
            }
        }
        var match = Regex.Match(text, j.daltedor.zdi(), Rx);
        if (!match.Success)
            match = Regex.Match(text, j.daltedor.zdj(), Rx);
        if (!match.Success)
            return;
        result.Number = Clean(match.Groups[j.daltedor.qpu()].Value);
        if (DateTime.TryParseExact(match.Groups[j.daltedor.uqx()].Value.Replace('/', '.'), j.daltedor.scr(),
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            result.Date = date;
    }

    private static IEnumerable<UpdPdfProduct> ReadTorgProducts(IReadOnlyList<PdfOcrWord> words)
    {
        // Rows are found on each page from their number cells: words with CenterX under .055 that
        // match the actb pattern, taken from top to bottom.
        foreach (var page in words.GroupBy(word => word.Page))
        {
            var rowNumbers = page.Where(word => word.CenterX < .055 && Regex.IsMatch(word.Text, j.daltedor.actb())).OrderBy(word => word.Y).ToList();
            foreach (var rowNumber in rowNumbers)
            {
                // A word joins the row when its vertical centre lies within 90% of the number's
                // height, with a minimum of .005 of the page. A height of .012 gives a tolerance
                // of .0108.
                double tolerance = Math.Max(.005, rowNumber.Height * .9);
                var row = page.Where(word => Math.Abs(word.CenterY - rowNumber.CenterY) <= tolerance).OrderBy(word => word.X).ToList();
                // Columns are fixed bands of page width: name .052-.241, article .241-.304, owner
                // unit .304-.354, base unit .354-.397, quantity .558-.618 and price .618-.688.
                string name = Cell(row, .052, .241), article = Cell(row, .241, .304), ownerOkei = Cell(row, .304, .354).Replace(j.daltedor.pmj(), j.daltedor.ple()),
                    baseOkei = Digits(Cell(row, .354, .397));
                string quantity = Numeric(Cell(row, .558, .618)), price = Numeric(Cell(row, .618, .688));
                // A row is kept only when its name has at least two characters including a letter,
                // and both quantity and price parse as positive.
                if (name.Length < 2 || !name.Any(char.IsLetter) || !Positive(quantity) || !Positive(price))
                    continue;
                // Blank unit codes fall back to the aalk and rfx strings. The fourth argument,
                // which ReadProducts fills from NormalizeVat, is always the tef string here.
                yield return new UpdPdfProduct(name, quantity, price, j.daltedor.tef(), string.IsNullOrWhiteSpace(baseOkei)
                    ? j.daltedor.aalk() : baseOkei, string.IsNullOrWhiteSpace(ownerOkei) ? j.daltedor.rfx() : ownerOkei,
                    article, j.daltedor.ple(), j.daltedor.ple());
            }
        }
    }
    /// <summary>
    /// Bounds are half-open, so a word centred exactly on a shared border lands only in the
    /// right-hand column.
    /// </summary>
    private static string Cell(IEnumerable<PdfOcrWord> words, double left, double right)
        => Clean(string.Join(j.daltedor.prn(), words.Where(word => word.CenterX >= left && word.CenterX < right)
            .OrderBy(word => word.X).Select(word => word.Text)));
    private static string Digits(string value) => new(value.Where(char.IsDigit).ToArray());
    private static string Numeric(string value)
    {
        // Cyrillic and Latin O, in both cases, are treated as zeros. Everything except digits,
        // commas and dots is then dropped.
        value = value.Replace('О', '0').Replace('о', '0').Replace('O', '0').Replace('o', '0');
        string numeric = new(value.Where(character => char.IsDigit(character) || character is ',' or '.').ToArray());
        // Only the last comma or dot stays as the separator. The rha and pmj strings are removed
        // from the part before it, and pmj is inserted at that position. With no separator, the
        // digits come back unchanged.
        int index = Math.Max(numeric.LastIndexOf(','), numeric.LastIndexOf('.'));
        if (index >= 0)
            numeric = numeric[..index].Replace(j.daltedor.rha(), j.daltedor.ple()).Replace(j.daltedor.pmj(), j.daltedor.ple()) + j.daltedor.pmj() + numeric[(index + 1)..];
        return numeric;
    }
    /// <summary>
    /// Empty or unparsable text counts as not positive. Parsing uses invariant culture.
    /// </summary>
    private static bool Positive(string value) => decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var number) && number > 0;

    private static IEnumerable<UpdPdfProduct> ReadProducts(string text)
    {
        // Lines are cleaned and blank ones are dropped before matching.
        string[] lines = text.Split('\n').Select(Clean).Where(line => line.Length > 0).ToArray();

        var rowPattern = new Regex(j.daltedor.actq(), Rx);
        for (int index = 0; index < lines.Length; index++)
        {
            string line = lines[index];
            var match = rowPattern.Match(line);
            for (int next = 1; !match.Success && next <= 3 && index + next < lines.Length; next++)
            {
                line += j.daltedor.prn() + lines[index + next];
                match = rowPattern.Match(line);
                if (match.Success)
                    index += next;
            }
            if (!match.Success)
                continue;
            var name = Clean(match.Groups[j.daltedor.qqa()].Value);
            // Rows whose name contains the ppl string are skipped, ignoring case.
            if (name.Contains(j.daltedor.ppl(), StringComparison.OrdinalIgnoreCase))
                continue;
            // Quantity and price pass through CleanNumber, and trailing dots are trimmed from the
            // actu group.
            yield return new UpdPdfProduct(name, CleanNumber(match.Groups[j.daltedor.ache()].Value), CleanNumber(match.Groups[j.daltedor.actr()].Value), NormalizeVat(match.Groups[j.daltedor.acts()].Value), match.Groups[j.daltedor.actt()].Value, match.Groups[j.daltedor.actu()].Value.TrimEnd('.'), j.daltedor.ple(), match.Groups[j.daltedor.aafi()].Value, match.Groups[j.daltedor.waa()].Value);
        }
    }

    private static string ShortLegalForm(string name)
    {
        // The replacements run in order, each on the output of the one before, so a later pattern
        // sees earlier substitutions.
        name = Regex.Replace(name, j.daltedor.zdk(), j.daltedor.trz(), Rx);
        name = Regex.Replace(name, j.daltedor.zdl(), j.daltedor.zdm(), Rx);
        name = Regex.Replace(name, j.daltedor.zdn(), j.daltedor.zdo(), Rx);
        name = Regex.Replace(name, j.daltedor.zdp(), j.daltedor.zdq(), Rx);
        return Regex.Replace(name, j.daltedor.zdr(), j.daltedor.zdq(), Rx);
    }
    /// <summary>
    /// Trims the value and replaces every match of the qls pattern with the prn string.
    /// </summary>
    private static string Clean(string value) => Regex.Replace(value.Trim(), j.daltedor.qls(), j.daltedor.prn());
    /// <summary>
    /// Removes prn strings and turns commas into dots.
    /// </summary>
    private static string CleanNumber(string value) => value.Replace(j.daltedor.prn(), j.daltedor.ple()).Replace(',', '.');
    /// <summary>
    /// A VAT text containing the zds string becomes the tef string as a whole. Any other text just
    /// has its commas turned into dots.
    /// </summary>
    private static string NormalizeVat(string value) => value.Contains(j.daltedor.zds(), StringComparison.OrdinalIgnoreCase) ? j.daltedor.tef() : value.Replace(',', '.');
}
