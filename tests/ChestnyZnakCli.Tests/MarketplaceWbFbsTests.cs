/*
 * Drives the WB FBS path end to end. An Excel report is built in a temp folder, read into rows,
 * checked against synthesized Честный знак answers and grouped into documents. These are pushed
 * through WbFbsFastQueue with delegates that record what is checked and sent. A re-read report
 * passes the status check again, so the journal written by that send is what stops a second send
 * of the same rows. A second test shows that a code repeated inside one report blocks both of its
 * rows and makes document building refuse the list.
 */
using System.Text.Json;
using ChestnyZnakCli;
using ClosedXML.Excel;

namespace ChestnyZnakCli.Tests;

/// <summary>
/// WB FBS receipts: the seller's report is read, its rows checked against Честный знак's answers
/// as the page does, built into documents of at most 1000 codes and sent through the queue, whose
/// journal then refuses the same rows.
/// </summary>
public class MarketplaceWbFbsTests : IDisposable
{
    private const string Inn = "7707083893";
    private const string Group = WbGroups.ShoeItem;
    private const string Fias = "0c5b2444-70a0-4932-980c-b4dc0d3f02b5";
    private const string FiscalDrive = "9999078900012345";

    private readonly string _folder = Path.Combine(Path.GetTempPath(), "marketplace-fbs-tests-" + Guid.NewGuid().ToString("N"));

    public MarketplaceWbFbsTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// GS1 element string: (01) with GTIN 04600000000015, then (21) with serial S and n padded to
    /// 12 digits, so Code(7) ends in S000000000007 and every n gives a distinct code.
    /// </summary>
    private static string Code(int n) => "0104600000000015" + "21" + "S" + n.ToString("D12");

    private sealed record Line(string Code, string Operation, string Receipt, decimal Rubles);

    /// <summary>An FBS report as the seller downloads it: a title row, the header, then the rows.</summary>
    private string Report(IEnumerable<Line> lines)
    {
        var path = Path.Combine(_folder, "fbs-" + Guid.NewGuid().ToString("N") + ".xlsx");
        using var book = new XLWorkbook();
        var sheet = book.AddWorksheet("Продажи");
        sheet.Cell(1, 1).Value = "Отчёт о продажах ФБС";
        // Row 2 is left empty and the header goes in row 3, so the reader has to find the header
        // below a title instead of assuming row 1.
        string[] header = [ReportColumns.WbOrder, ReportColumns.WbCode, ReportColumns.WbOperation, ReportColumns.WbReceipt,
            ReportColumns.WbFiscal, ReportColumns.WbDate, ReportColumns.WbRubles, ReportColumns.WbCurrency, ReportColumns.WbLegal];
        for (var c = 0; c < header.Length; c++) sheet.Cell(3, c + 1).Value = header[c];
        var row = 4;
        foreach (var line in lines)
        {
            sheet.Cell(row, 1).Value = "order-" + row;
            sheet.Cell(row, 2).Value = line.Code;
            sheet.Cell(row, 3).Value = line.Operation;
            sheet.Cell(row, 4).Value = line.Receipt;
            sheet.Cell(row, 5).Value = FiscalDrive;
            sheet.Cell(row, 6).Value = DateTime.Today.AddDays(-1);
            sheet.Cell(row, 7).Value = line.Rubles;
            sheet.Cell(row, 8).Value = "RUB";
            sheet.Cell(row, 9).Value = "Да";
            row++;
        }
        book.SaveAs(path);
        return path;
    }

    /// <summary>Честный знак's answer: unsold codes of the seller are in circulation, returned ones were withdrawn by retail sale.</summary>
    private static List<CisInfoEntry> Answer(IEnumerable<string> codes, ISet<string> returned) =>
        codes.Select(code => new CisInfoEntry
        {
            CisInfo = new CisInfoDetail
            {
                RequestedCis = code, Cis = code, ProductGroup = Group, OwnerInn = Inn, PackageType = PackageTypes.Item,
                Status = returned.Contains(code) ? "RETIRED" : "INTRODUCED",
                StatusEx = returned.Contains(code) ? StatusExValues.Sold : null,
                WithdrawReason = returned.Contains(code) ? WithdrawReasons.RetailSale : null,
            }
        }).ToList();

    /// <summary>The page's check: a row becomes ready when nothing blocks it.</summary>
    private static void Check(List<WbFbsRow> rows, ISet<string> returned)
    {
        // Index maps answers by code; GetValueOrDefault passes null for a code Честный знак did
        // not return, leaving BlockReason to decide on that case.
        var index = WbFbsRules.Index(Answer(rows.Select(r => r.Code), returned));
        foreach (var row in rows)
        {
            var reason = WbFbsRules.BlockReason(row, index.GetValueOrDefault(row.Code), Inn, Group);
            // Rows with no block reason become both ready and selected; the others show their
            // reason as the result.
            row.Ready = row.Selected = reason is null;
            row.Result = reason ?? L.ReadyToSend;
        }
    }

    [Fact]
    public async Task Report_rows_become_documents_of_at_most_1000_codes_and_the_journal_refuses_a_second_send()
    {
        // 1001 sales on one receipt plus one return: enough to push the sales past the 1000-code
        // limit into a second document.
        var lines = Enumerable.Range(1, 1001).Select(n => new Line(Code(n), ReceiptTypes.WbFbsSale, "R-1", 1500.5m)).ToList();
        lines.Add(new Line(Code(5000), ReceiptTypes.WbFbsReturn, "R-0", 990m));
        var returned = new HashSet<string> { Code(5000) };
        var path = Report(lines);

        var rows = WbFbsReport.Read(path);
        Assert.Equal(1002, rows.Count);
        Assert.All(rows, r => Assert.Equal(L.Pending, r.Result));
        Check(rows, returned);
        Assert.All(rows, r => Assert.True(r.Ready, r.Result));

        var documents = WbFbsDocument.Build(rows, Inn, Group, Fias, "");
        // Sales split 1000 + 1 and the return gets its own document, giving three documents.
        Assert.Equal([1000, 1, 1], documents.Select(d => d.Count).OrderByDescending(x => x));
        var sales = documents.Where(d => d.Type == ReceiptTypes.WbFbsSale).ToList();
        Assert.Equal(1001, sales.Sum(d => d.Count));
        using (var sale = JsonDocument.Parse(sales[0].Bytes))
        {
            Assert.Equal(Fias, sale.RootElement.GetProperty(FieldNames.FiasAddress).GetString());
            Assert.Equal("R-1", sale.RootElement.GetProperty(FieldNames.ReceiptFnNumber).GetString());
            var product = sale.RootElement.GetProperty(FieldNames.Products)[0];
            // The price is sent in kopecks: 1500.5 rubles × 100 = 150050.
            Assert.Equal(150050m, product.GetProperty(FieldNames.Price).GetDecimal());
        }
        using (var back = JsonDocument.Parse(documents.Single(d => d.Type == ReceiptTypes.WbFbsReturn).Bytes))
        {
            Assert.Equal(Inn, back.RootElement.GetProperty(FieldNames.InputFlow).GetString());
            Assert.Equal(Code(5000), back.RootElement.GetProperty(FieldNames.ProductList)[0].GetProperty(FieldNames.IdCis).GetString());
        }

        var journal = new WbFbsJournal(Path.Combine(_folder, "journal"));
        var checkedCodes = new List<int>();
        var sent = new List<byte[]>();
        // Local function passed to the queue as its code lookup before sending; it records each
        // batch size so the test can check batches stay within 1 to 1000.
        Task<List<CisInfoEntry>> CheckCodes(List<string> codes, CancellationToken _)
        {
            checkedCodes.Add(codes.Count);
            return Task.FromResult(Answer(codes, returned));
        }
        // The signer always returns the same text, and the sender records the document bytes and
        // hands back doc-1, doc-2 and doc-3 in call order.
        await WbFbsFastQueue.SendAsync(documents, Inn, Group, journal, CheckCodes, bytes => "SIGNATURE",
            (document, signature, _) => { sent.Add(document.Bytes); return Task.FromResult("doc-" + sent.Count); },
            () => true, (_, _) => { }, CancellationToken.None, _ => Task.CompletedTask);

        // Every document is sent, in the order Build returned them.
        Assert.Equal(documents.Select(d => d.Bytes), sent);
        Assert.All(documents, d => Assert.StartsWith("doc-", d.DocumentId));
        Assert.All(checkedCodes, count => Assert.InRange(count, 1, 1000));
        Assert.All(rows, r => Assert.True(journal.WasAttempted(r, Inn)));
        Assert.All(rows, r => Assert.False(r.Ready));
        // One attempt file per document, each with a matching .result file.
        var attempts = Directory.GetFiles(journal.DirectoryPath, FileNames.WbFbsPrefix + "*.json");
        Assert.Equal(3, attempts.Length);
        Assert.All(attempts, a => Assert.True(File.Exists(a + ".result")));

        // The same report read again passes Честный знак's check, but the journal blocks its rows.
        var again = WbFbsReport.Read(path);
        // Check does not consult the journal, so these rows are ready again and only the queue can
        // refuse them.
        Check(again, returned);
        var repeat = WbFbsDocument.Build(again, Inn, Group, Fias, "");
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => WbFbsFastQueue.SendAsync(repeat, Inn, Group, journal,
            CheckCodes, bytes => "SIGNATURE", (_, _, _) => throw new InvalidOperationException("sent twice"),
            () => true, (_, _) => { }, CancellationToken.None, _ => Task.CompletedTask));
        Assert.Equal(Strings.RowAlreadySent, refused.Message);
        // No new attempt file is written for the refused send.
        Assert.Equal(3, Directory.GetFiles(journal.DirectoryPath, FileNames.WbFbsPrefix + "*.json").Length);
    }

    [Fact]
    public void A_code_repeated_in_the_report_blocks_both_rows_and_no_document_is_built_from_them()
    {
        var rows = WbFbsReport.Read(Report(
        [
            new Line(Code(1), ReceiptTypes.WbFbsSale, "R-1", 100m),
            new Line(Code(1), ReceiptTypes.WbFbsSale, "R-2", 100m),
            new Line(Code(2), ReceiptTypes.WbFbsSale, "R-2", 100m),
        ]));
        Check(rows, new HashSet<string>());

        // Both rows sharing Code(1) are marked duplicates even though they sit on different
        // receipts; Code(2) on R-2 stays ready.
        Assert.Equal([L.WbFbsReportDuplicate, L.WbFbsReportDuplicate, L.ReadyToSend], rows.Select(r => r.Result));
        Assert.Equal([false, false, true], rows.Select(r => r.Ready));
        // Build throws for this list rather than building a document from the ready third row
        // alone.
        var error = Assert.Throws<InvalidOperationException>(() => WbFbsDocument.Build(rows, Inn, Group, Fias, ""));
        Assert.Equal(L.WbFbsDocumentRows, error.Message);
    }
}
