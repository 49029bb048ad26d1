/*
 * Turns checked report rows into JSON upload payloads and keeps an on-disk journal of each send
 * attempt. WbFbsDocument.Build validates the settings and rows first. It then groups the rows by
 * operation, receipt, fiscal number and date, and serializes each chunk into Bytes as either a
 * return payload or a sale payload. WbFbsJournal.Reserve is called before sending: under a lock
 * file it refuses rows already journaled, writes an attempt file and writes one hashed marker file
 * per row. Complete or SaveProcessing later write the outcome to a ".result" file beside the
 * attempt.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using ChestnyZnakCli;

namespace ChestnyZnakCli;

// One upload request. Rows with the same operation, receipt, fiscal number and date go together, up to 1000 per request.
public sealed class WbFbsDocument
{
    public required WbFbsRow[] Rows { get; init; }
    public required byte[] Bytes { get; init; }
    /// <summary>
    /// Type, Name, Receipt and Date read only the first row. Build puts only rows with equal
    /// operation, receipt, fiscal number and date into one document, so the first row stands for
    /// all of them.
    /// </summary>
    public string Type => Rows[0].IsReturn ? ReceiptTypes.WbFbsReturn : ReceiptTypes.WbFbsSale;
    public string Name => Rows[0].IsReturn ? L.WbFbsReturnKind : L.WbFbsSaleKind;
    public string Receipt => Rows[0].Receipt;
    public string Date => Rows[0].Date!.Value.ToString(Limits.ReportDateFormat);
    public int Count => Rows.Length;
    public string? DocumentId { get; set; }
    public string? AttemptPath { get; set; }
    public bool Attempted { get; set; }
    public bool ProcessingFinal { get; set; }
    public bool ProcessingFailed { get; set; }
    [JsonIgnore] public string? ReceiptStatus => ProcessingFinal ? (ProcessingFailed ? L.OperationFailed : L.Success) : null;
    public string Result { get; set; } = L.ReadyToSend;
    /// <summary>
    /// A document can be sent only once: after an attempt, or once a server id is set, it stays
    /// blocked.
    /// </summary>
    public bool CanSend => !Attempted && string.IsNullOrWhiteSpace(DocumentId);

    public static List<WbFbsDocument> Build(IReadOnlyList<WbFbsRow> rows, string inn, string group,
        string fias, string kpp)
    {
        if (!WbFbsRules.Supports(group) || !InputValidation.TryNormalizeInn(inn, out _))
            throw new InvalidOperationException(L.WbFbsDocumentSettings);
        // Rows are checked again against today's date, so a row that was ready at import can be
        // refused if its date has since left the allowed range.
        if (rows.Count == 0 || rows.Any(r => !r.Ready || WbFbsReport.SourceProblem(r, DateTime.Today) is not null))
            throw new InvalidOperationException(L.WbFbsDocumentRows);
        // A repeated code would put the same mark into two receipts. The comparison is ordinal, so
        // codes that differ only in case count as distinct.
        if (rows.Select(r => r.Code).Distinct(StringComparer.Ordinal).Count() != rows.Count)
            throw new InvalidOperationException(L.WbFbsDocumentDuplicates);
        // Only sales carry an address, so a batch of returns alone passes with any FIAS value.
        // Sales need a non-empty GUID in hyphenated "D" form.
        if (rows.Any(r => !r.IsReturn) && (!Guid.TryParseExact(fias, "D", out var fiasGuid) || fiasGuid == Guid.Empty))
            throw new InvalidOperationException(L.WbFbsDocumentAddress);
        // An empty KPP is allowed and is simply left out of the payload.
        if (kpp.Length > 0 && !Regex.IsMatch(kpp, Limits.Kpp))
            throw new InvalidOperationException(L.WbFbsDocumentKpp);

        var result = new List<WbFbsDocument>();
        // The anonymous-type key compares by value, so rows share a group only when all four
        // fields are equal. Groups are emitted in date order.
        foreach (var banner in rows.GroupBy(r => new { r.Operation, r.Receipt, r.FiscalNumber, r.Date })
            .OrderBy(g => g.Key.Date))
        foreach (var part in banner.OrderBy(r => r.Code, StringComparer.Ordinal).Chunk(1000))
        {
            var first = part[0];
            var date = first.Date!.Value.ToString(Limits.WbDateFormat);
            Dictionary<string, object?> payload;
            // Returns use the re-entry format with the receipt date and no prices or address.
            // Sales use the retail withdrawal format.
            if (first.IsReturn)
                payload = new() { [FieldNames.InputFlow] = inn, [FieldNames.Type] = ReceiptTypes.Exit,
                    [FieldNames.DocFromRetail] = true, [FieldNames.Operation] = OperationFs.Sell,
                    [FieldNames.ReceiptFnNumber] = first.Receipt, [FieldNames.DocReceiptDate] = date,
                    [FieldNames.ProductList] = part.Select(r => new Dictionary<string, object?>
                    { [FieldNames.IdCis] = r.Code }).ToArray() };
            else
            {
                // Prices are sent in kopecks, so 12.34 rubles becomes 1234. Rubles is non-null
                // because SourceProblem rejects rows without an amount.
                payload = new()
                {
                    [FieldNames.Inn] = inn, [FieldNames.OperationType] = WithdrawReasons.RetailSale, [FieldNames.DocDate] = date,
                    [FieldNames.Operation] = OperationFs.Sell, [FieldNames.ReceiptFnNumber] = first.Receipt,
                    [FieldNames.ReceiptDate] = date, [FieldNames.FiasAddress] = fias,
                    [FieldNames.Products] = part.Select(r => new Dictionary<string, object?>
                    {
                        [FieldNames.IdCis] = r.Code,
                        [FieldNames.Price] = r.Rubles!.Value * 100
                    }).ToArray()
                };
                if (kpp.Length > 0) payload[FieldNames.Kpp] = kpp;
            }
            // Bytes is fixed at build time, so later changes to the document's state do not alter
            // what is sent.
            result.Add(new WbFbsDocument { Rows = part, Bytes = JsonSerializer.SerializeToUtf8Bytes(payload) });
        }
        return result;
    }
}

// FBS paths contain a marking code. Store their hash, never the code itself.
public sealed class WbFbsJournal(string? directory = null)
{
    public string DirectoryPath { get; } = directory ?? AppDataPaths.Combine(AppFolders.JsonArchive);
    private string EventPath(WbFbsRow row, string inn)
    {
        // EventKey(inn) ties the marker to both the row and the INN. Its SHA-256 hex digest
        // becomes the file name, so the marking code itself never appears in the path.
        var bytes = System.Text.Encoding.UTF8.GetBytes(row.EventKey(inn));
        return Path.Combine(DirectoryPath, Convert.ToHexString(SHA256.HashData(bytes)) + ".json");
    }

    /// <summary>
    /// The mere existence of the marker means the row was attempted, whatever result is recorded
    /// inside it.
    /// </summary>
    public bool WasAttempted(WbFbsRow row, string inn) => File.Exists(EventPath(row, inn));

    public string Reserve(WbFbsDocument document, string inn, string group)
    {
        Directory.CreateDirectory(DirectoryPath);
        // FileShare.None makes a concurrent Reserve, in this process or another, fail to open the
        // lock rather than check and write at the same time.
        using (new FileStream(Path.Combine(DirectoryPath, ".wb-fbs.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            // One already-journaled row blocks the whole document, and in that case nothing is
            // written.
            if (document.Rows.Any(r => WasAttempted(r, inn)))
                throw new InvalidOperationException(L.WbFbsReportDuplicate);
            var attempt = Path.Combine(DirectoryPath, FileNames.WbFbsPrefix + Guid.NewGuid().ToString("N") + ".json");
            // The payload bytes are parsed back into a JsonElement so the archive stores the
            // request as nested JSON rather than as an encoded byte string.
            File.WriteAllText(attempt, JsonSerializer.Serialize(new
            {
                inn, group, type = document.Type, recorded = DateTimeOffset.Now, result = L.OperationProcessing,
                document = JsonSerializer.Deserialize<JsonElement>(document.Bytes)
            }));
            foreach (var r in document.Rows)
            {
                // CreateNew throws if the marker already exists, which guards a second time beside
                // the check above. Flush(true) pushes each marker to disk before Reserve returns.
                using var stream = new FileStream(EventPath(r, inn), FileMode.CreateNew, FileAccess.Write, FileShare.None);
                JsonSerializer.Serialize(stream, new { attempt, result = L.OperationProcessing });
                stream.Flush(true);
            }
            return attempt;
        }
    }

    /// <summary>
    /// The outcome goes into a ".result" file next to the attempt, so the attempt file itself stays
    /// unchanged.
    /// </summary>
    public void Complete(string attempt, string id) => File.WriteAllText(attempt + ".result", JsonSerializer.Serialize(new
    {
        receiptId = id,
        status = L.Success,
        recorded = DateTimeOffset.Now
    }));

    public void SaveProcessing(WbFbsDocument document)
    {
        // A document that was never reserved has no attempt file, so nothing is written for it.
        if (document.AttemptPath is null) return;
        // This overwrites any earlier ".result" file, including one written by Complete, with the
        // latest state.
        File.WriteAllText(document.AttemptPath + ".result", JsonSerializer.Serialize(new
        {
            receiptId = document.DocumentId,
            status = document.Result,
            processingFinal = document.ProcessingFinal,
            processingFailed = document.ProcessingFailed,
            recorded = DateTimeOffset.Now
        }));
    }
}
