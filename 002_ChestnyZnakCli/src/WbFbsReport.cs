/*
 * Reads a seller's spreadsheet report into rows and decides which rows may go into receipts.
 * WbFbsReport.Read first guards the file and archive sizes, then finds the single header row. It
 * reads each data row, normalizes its code and stores the first problem it finds in ImportProblem
 * and Result; afterwards every row whose code occurs more than once is marked as a duplicate.
 * SourceProblem checks the report data alone and is reused by Build and BlockReason.
 * WbFbsRules.BlockReason adds checks against the mark's state returned by the service, and Index
 * keys those responses by code so they can be looked up.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using ChestnyZnakCli;
using ClosedXML.Excel;

namespace ChestnyZnakCli;

public static class WbFbsReport
{
    public static List<WbFbsRow> Read(string path)
    {
        var len = new FileInfo(path).Length;
        // An empty file, or one larger than 25,000,000 bytes, is refused before it is opened.
        if (len <= 0 || len > 25_000_000) throw new InvalidDataException(L.WbFbsReportOpenFailed);
        // An .xlsx file is a ZIP archive. Its entry count and total uncompressed size are checked
        // before ClosedXML expands it, which bounds memory use on heavily compressed archives.
        using (var z = ZipFile.OpenRead(path))
            if (z.Entries.Count > 5_000 || z.Entries.Sum(x => x.Length) > 128_000_000)
                throw new InvalidDataException(L.WbFbsReportOpenFailed);
        using var book = new XLWorkbook(path);
        // Only the first 30 used rows of each sheet are searched. A header row must contain both
        // the code title and the operation title.
        var headers = book.Worksheets.SelectMany(s => s.RowsUsed().Take(30))
            .Where(r => r.CellsUsed().Any(c => c.GetString().Trim() == ReportColumns.WbCode)
                && r.CellsUsed().Any(c => c.GetString().Trim() == ReportColumns.WbOperation))
            .ToList();
        // No match, or more than one match across all sheets, is an error, so the sheet to read is
        // never ambiguous.
        if (headers.Count != 1) throw new InvalidDataException(L.WbFbsReportHeaderFailed);
        var header = headers[0];
        var sheet = header.Worksheet;
        // Titles are trimmed and compared without case. A missing column throws with the first
        // given name, and SingleOrDefault throws if two header cells match.
        int Col(params string[] names) => (header.CellsUsed()
            .SingleOrDefault(c => names.Any(name => c.GetString().Trim().Equals(name, StringComparison.OrdinalIgnoreCase)))
            ?? throw new InvalidDataException(L.WbFbsReportColumnFailed(names[0]))).Address.ColumnNumber;
        var code = Col(ReportColumns.WbCode);
        var operation = Col(ReportColumns.WbOperation);
        var type = Col(ReportColumns.WbReceipt);
        var rubles = Col(ReportColumns.WbRubles);
        var currency = Col(ReportColumns.WbCurrency);
        var fiscal = Col(ReportColumns.WbFiscal, ReportColumns.WbFiscalAlt);
        var date = Col(ReportColumns.WbDate);
        var legal = Col(ReportColumns.WbLegal);
        var order = Col(ReportColumns.WbOrder);
        // A sheet with no used rows gives 0, so the loop below does not run.
        var last = sheet.LastRowUsed()?.RowNumber() ?? 0;
        // With the header on row 1, this allows up to 100,000 data rows.
        if (last > 100_001) throw new InvalidDataException(L.WbFbsReportTooManyRows);
        var rows = new List<WbFbsRow>();
        for (var r = header.RowNumber() + 1; r <= last; r++)
        {
            // The local function captures the loop variable r, so it always reads the current row.
            string Value(int c) => sheet.Cell(r, c).GetString().Trim();
            var cells = new[] { code, operation, type, rubles, currency, fiscal, date, legal, order };
            // A row whose nine mapped cells are all empty is skipped and not reported.
            if (cells.All(c => sheet.Cell(r, c).IsEmpty())) continue;
            var problem = L.FieldRequired;
            var raw = L.FieldRequired;
            // If the code fails normalization, its error message becomes the row's problem.
            try { raw = IdentificationCode(Value(code)); } catch (InvalidDataException e) { problem = e.Message; }
            // A formula in any mapped cell replaces every earlier problem with the formula
            // message.
            if (cells.Any(c => sheet.Cell(r, c).HasFormula)) problem = L.WbFbsReportFormula;
            // Cells typed as dates are used directly with the time dropped. Text cells go through
            // ParseDate and may give null.
            var parsedDate = sheet.Cell(r, date).DataType == XLDataType.DateTime
                ? sheet.Cell(r, date).GetDateTime().Date : ParseDate(Value(date));
            var item = new WbFbsRow
            {
                SourceRow = r,
                Code = raw,
                Order = Value(order),
                Operation = Value(operation),
                Receipt = Value(type),
                FiscalNumber = Value(fiscal),
                Date = parsedDate,
                Rubles = ParseMoney(Value(rubles)),
                Currency = Value(currency),
                LegalSale = Value(legal),
                ImportProblem = problem
            };
            if (problem.Length == 0) item.ImportProblem = SourceProblem(item, DateTime.Today) ?? L.FieldRequired;
            // Result shows the problem text when there is one; otherwise it shows the pending
            // state.
            item.Result = item.ImportProblem.Length > 0 ? item.ImportProblem : L.Pending;
            rows.Add(item);
        }
        if (rows.Count == 0) throw new InvalidDataException(L.WbFbsReportEmpty);
        // Every copy of a repeated code is marked, not only the later ones, and this overwrites
        // whatever problem the row had. Empty codes are not compared.
        foreach (var group in rows.Where(r => r.Code.Length > 0).GroupBy(r => r.Code, StringComparer.Ordinal).Where(g => g.Count() > 1))
            foreach (var row in group) row.Result = row.ImportProblem = L.WbFbsReportDuplicate;
        return rows;
    }

    /// <summary>
    /// Text that matches none of the listed formats gives null, which SourceProblem then reports as
    /// a date-range problem.
    /// </summary>
    public static DateTime? ParseDate(string value) => DateTime.TryParseExact(
        value, ["dd.MM.yyyy", "dd/MM/yyyy", "yyyy-MM-dd", "d.M.yyyy H:mm:ss", "d.M.yyyy", "d/M/yyyy", "d/M/yyyy H:mm:ss"],
        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var result) ? result.Date : null;

    /// <summary>
    /// The comma is turned into a dot, so "12,50" parses as 12.50. Thousands separators or symbols
    /// give null. A leading minus parses, but SourceProblem rejects amounts that are not above
    /// zero.
    /// </summary>
    public static decimal? ParseMoney(string value) => decimal.TryParse(
        value.Replace(',', '.'), System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowLeadingSign,
        System.Globalization.CultureInfo.InvariantCulture, out var result) ? result : null;

    // Release codes use barcode-like text. Remove setup/verification keys and accept product code with GS1 AIs.
    public static string IdentificationCode(string source)
    {
        var code = source.Trim();
        var separator = code.IndexOfAny(['\u001d', '\ufffd']);
        // Text after the first separator must start with "91" or "93"; otherwise the code is
        // rejected rather than cut. Only the part before the separator is kept.
        if (separator >= 0)
        {
            var suffix = code[(separator + 1)..];
            if (!suffix.StartsWith("93", StringComparison.Ordinal) && !suffix.StartsWith("93", StringComparison.Ordinal)
                && !suffix.StartsWith("91", StringComparison.Ordinal))
                throw new InvalidDataException(L.WbFbsReportInvalidCode);
            code = code[..separator];
        }
        // Whatever remains must match Limits.WbDataMatrix, or the code is rejected.
        if (!Regex.IsMatch(code, Limits.WbDataMatrix)) throw new InvalidDataException(L.WbFbsReportInvalidCode);
        return code;
    }

    // The seller's spreadsheet decides the receipt type. Everything not matching it stays blocked before sending.
    public static string? SourceProblem(WbFbsRow row, DateTime today)
    {
        const int pieceQuantity = 100;
        // The checks run in a fixed order and the first failure is returned, so a row shows one
        // problem at a time.
        if (row.ImportProblem.Length > 0) return row.ImportProblem;
        if (row.Operation is not (ReceiptTypes.WbFbsSale or ReceiptTypes.WbFbsReturn)) return L.WbFbsReportOperation;
        // Only these exact spellings pass; any other spelling or case fails.
        if (row.LegalSale is not ("Да" or "да" or "Yes" or "YES" or "yes" or "Y")) return L.WbFbsReportLegalNo;
        if (row.Currency is not ("RUB" or "RUR" or "Руб" or "руб" or "Рубль")) return L.WbFbsReportCurrencyRub;
        // A return needs both a date and a real receipt number as proof of the original sale.
        if (row.IsReturn && (row.Date is null || row.Receipt.Length == 0 || row.Receipt == ReceiptNumber.Absent))
            return L.WbFbsReportReturnProof;
        // The date must not be later than today nor earlier than five years before it.
        if ((row.Date is not { } saleDate) || saleDate > today.Date || saleDate < today.Date.AddYears(-5))
            return L.WbFbsReportDateRange;
        // The receipt must be 1 to 255 characters long and not the ReceiptNumber.Absent
        // placeholder. The fiscal number must match Limits.FiscalSerial.
        if (row.Receipt.Length is < 1 or > 255 || row.Receipt == ReceiptNumber.Absent
            || !Regex.IsMatch(row.FiscalNumber, Limits.FiscalSerial)) return L.WbFbsReportInvalidFiscal;
        // The amount must be positive with at most two decimals. For 12.34 both sides give 1234,
        // but for 12.345 the result is 1234.5 against 1234, so it fails. The kopeck value is also
        // capped.
        if (row.Rubles is not { } amount || amount <= 0
            || amount * pieceQuantity != decimal.Truncate(row.Rubles.Value * 100)
            || amount * pieceQuantity > 99_999_999_999_999_999m) return L.WbFbsReportMoneyScale;
        // The stored code must already be in normalized form; a code that normalization would
        // change is blocked.
        try { if (IdentificationCode(row.Code) != row.Code) return L.WbFbsReportCodeNormalize; }
        catch (InvalidDataException e) { return e.Message; }
        return null;
    }
}

public static class WbFbsRules
{
    public static bool Supports(string group) => group is WbGroups.ShoeItem or WbGroups.CameraItem or WbGroups.TobaccoItem
        or WbGroups.PerfumeryProduct or WbGroups.PhotoFrame or WbGroups.TireItem or WbGroups.WheelItem;

    // We only build a receipt if both the shop report and the mark state agree that the item is sold to a consumer.
    public static string? BlockReason(WbFbsRow row, CisInfoEntry? entry, string inn, string group)
    {
        // Report checks run first, so spreadsheet problems appear before any service-side ones.
        if (WbFbsReport.SourceProblem(row, DateTime.Today) is { } source) return source;
        if (!Supports(group)) return L.WbFbsReportUnsupported;
        if (!InputValidation.TryNormalizeInn(inn, out var safeInn)) return L.WbFbsReportInnRequired;
        if (entry?.CisInfo is not { } info) return L.WbFbsReportMissingMark;
        if (!string.IsNullOrWhiteSpace(entry.ErrorMessage)) return L.WbFbsReportMarkProblem + entry.ErrorMessage;
        // An error code blocks the row unless it is absent, null, empty or equal to
        // ErrorCodes.Success.
        if (entry.ErrorCode.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null)
            && entry.ErrorCode.ToString() is not ("" or ErrorCodes.Success))
            return L.WbFbsReportMarkProblem + entry.ErrorCode.ToString();
        // The response must be for this exact code, both as returned and, when present, as
        // requested.
        if (info.Cis != row.Code || (!string.IsNullOrWhiteSpace(info.RequestedCis) && info.RequestedCis != row.Code))
            return L.WbFbsReportMarkMismatch;
        if (info.ProductGroup != group) return L.WbFbsReportWrongGroup;
        if (string.IsNullOrWhiteSpace(info.OwnerInn)) return L.WbFbsReportNoOwner;
        if (!InputValidation.InnsEqual(info.OwnerInn, inn)) return L.WbFbsReportForeignOwner(info.OwnerInn);
        // PackageType wins, and GeneralPackageType is used only when PackageType is null. Only
        // single items pass.
        if ((info.PackageType ?? info.GeneralPackageType) != PackageTypes.Item) return L.WbFbsReportNotItem;
        if (!string.IsNullOrWhiteSpace(info.Parent)) return L.WbFbsReportHasParent;
        // An empty StatusEx passes, and so does Sold; any other value blocks the row.
        if (!string.IsNullOrWhiteSpace(info.StatusEx) && info.StatusEx != StatusExValues.Sold)
            return L.WbFbsReportStatusEx(info.StatusEx);
        if (row.IsReturn)
        {
            // A return needs status Introduced, MarkWithdraw not true and one of the two retail
            // withdrawal reasons. A missing reason is shown as placeholder text.
            if (info.Status == StatusValues.Emitted) return L.WbFbsReportReturnEmitted;
            if (info.Status != StatusValues.Introduced) return L.WbFbsReportReturnStatus;
            if (info.MarkWithdraw == true) return L.WbFbsReportWithdrawn;
            if (info.WithdrawReason is not (WithdrawReasons.RetailSale or WithdrawReasons.RetailSaleWithReturn))
                return L.WbFbsReportReturnReason(info.WithdrawReason ?? L.WbFbsReportNoReason);
        }
        else
        {
            // A sale needs the mark still in Emitted status; Introduced is reported as already
            // sold.
            if (info.Status == StatusValues.Introduced) return L.WbFbsReportAlreadySold;
            if (info.Status != StatusValues.Emitted) return L.WbFbsReportSaleStatus;
            if (info.MarkWithdraw == true) return L.WbFbsReportAlreadyWithdrawn;
        }
        return null;
    }

    public static Dictionary<string, CisInfoEntry> Index(IEnumerable<CisInfoEntry> entries)
    {
        var result = new Dictionary<string, CisInfoEntry>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            // The requested code is preferred as the key, so a lookup by the code that was sent
            // finds its response even when Cis differs. BlockReason then reports the mismatch.
            var code = entry.CisInfo?.RequestedCis ?? entry.CisInfo?.Cis;
            // Entries without a code are dropped. A second response for the same code replaces the
            // entry with an error entry, so BlockReason blocks that code instead of picking one of
            // the responses.
            if (!string.IsNullOrWhiteSpace(code) && !result.TryAdd(code, entry))
                result[code] = new()
                {
                    ErrorMessage = L.WbFbsReportDuplicateResponse,
                    CisInfo = new() { RequestedCis = code }
                };
        }
        return result;
    }
}
