/*
 * Runs CodeHistoryReport.LoadAsync over codes-table rows against a scripted True API handler, then
 * saves the rows with CodeHistoryExcel.Save and reads the workbook back. The report combines
 * cises/info, each code's history and each history document's info into one row per distinct code,
 * with its movements newest first. Rows whose code is blank are dropped before any request is
 * made, so a table of blanks yields nothing.
 */
using System.Net;
using ClosedXML.Excel;
using ChestnyZnakCli;

namespace ChestnyZnakCli.Tests;

/// <summary>
/// The code movement report as its window runs it: rows from the codes table's results, loaded
/// through a True API stand-in (cises/info, each code's history, the documents it refers to) and
/// saved as a workbook that is read back.
/// </summary>
public class CodeHistoryReportTests : DataFolderTest
{
    private const string CodeA = "0104600000000017215aaaaaaaaaaaaa";
    private const string CodeB = "0104600000000017215bbbbbbbbbbbbb";
    private const string CodeC = "0104600000000017215ccccccccccccc";


    [Fact]
    public async Task Report_rows_are_built_from_each_code_s_movements_and_saved_as_a_workbook()
    {
        var handler = new TrueApiStandIn(request =>
        {
            var path = request.Uri.AbsolutePath;
            if (path.EndsWith("/cises/info", StringComparison.Ordinal))
                return TrueApiStandIn.Json($$$"""
                    [
                      {"cisInfo":{"requestedCis":"{{{CodeA}}}","cis":"{{{CodeA}}}","productName":"Молоко 1 л","status":"INTRODUCED","productGroup":"Milk"}},
                      {"cisInfo":{"requestedCis":"{{{CodeB}}}","cis":"{{{CodeB}}}","productName":"Кефир 1 л","status":"RETIRED","productGroup":"milk"}},
                      {"cisInfo":{"requestedCis":"{{{CodeC}}}"},"errorMessage":"Код маркировки не найден"}
                    ]
                    """);
            if (path.EndsWith("/cises/history", StringComparison.Ordinal))
            {
                // The history request carries the code as its only query parameter, and this slice
                // relies on that: everything after "?cis=" is the code.
                var code = request.Uri.Query["?cis=".Length..];
                return TrueApiStandIn.Json(code switch
                {
                    CodeA => $$"""
                        [
                          {"cis":"{{CodeA}}","status":"EMITTED","timestamp":"2024-03-01T10:00:00Z","docId":"d-1"},
                          {"cis":"{{CodeA}}","status":"INTRODUCED","timestamp":"2024-03-03T12:30:00Z","docId":"d-2"}
                        ]
                        """,
                    // Two documents at the same moment: no single latest one.
                    CodeB => $$"""
                        [
                          {"cis":"{{CodeB}}","status":"RETIRED","timestamp":"2024-04-01T09:00:00Z","docId":"d-3"},
                          {"cis":"{{CodeB}}","status":"RETIRED","timestamp":"2024-04-01T09:00:00Z","docId":"d-4"}
                        ]
                        """,
                    _ => "[]"
                });
            }
            // Document lookups: d-1 is unknown to the service, the others are answered by number.
            var id = path.Split('/')[^2];
            // For a path ending in ".../d-2/info" the second-to-last segment is "d-2", and id[2..]
            // makes the invoice "УПД-2". d-1 gets an empty array, as though the service did not
            // know it.
            return TrueApiStandIn.Json(id == "d-1" ? "[]"
                : $$"""[{"number":"{{id}}","type":"LP_INTRODUCE_GOODS","invoiceNumber":"УПД-{{id[2..]}}"}]""");
        });
        // The code table's rows: A with its crypto tail, A again without it, B, C and a blank row.
        var report = new CodeHistoryReport(TrueApiStandIn.Client(handler),
        [
            new CisResult { Cis = CodeA + "\u001d93AbCd", ProductName = "из таблицы", RegistryGroup = "milk" },
            new CisResult { Cis = CodeA },
            new CisResult { Cis = CodeB, RegistryGroup = "milk" },
            new CisResult { Cis = CodeC, ProductName = "Сливки", RegistryGroup = "milk" },
            new CisResult { Cis = " " },
        ]);

        // Progress is ignored here; the second test checks that it stays silent.
        await report.LoadAsync(_ => { }, CancellationToken.None);

        // Five table rows give three report rows. The code with its tail after the group separator
        // and the bare code merge into one, and the blank row is dropped.
        Assert.Equal([CodeA, CodeB, CodeC], report.Rows.Select(row => row.Code));
        // Document lookups go to v4 doc/{id}/info, with the row's product group sent as pg.
        Assert.Equal("https://markirovka.crpt.ru/api/v4/true-api/doc/d-2/info?pg=milk",
            Assert.Single(handler.Requests, r => r.Uri.AbsolutePath.EndsWith("/d-2/info", StringComparison.Ordinal)).Uri.AbsoluteUri);
        var a = report.Rows[0];
        // The status is shown in Russian, and the product name comes from cises/info rather than
        // the table's "из таблицы".
        Assert.Equal(("введён в оборот", "Молоко 1 л", "milk"), (a.Status, a.ProductName, a.Group));
        Assert.Equal("Последний документ: Ввод в оборот: производство в РФ, № УПД-2, идентификатор d-2", a.Result);
        // Movements run newest first. d-1, which the document lookup did not know, still has an
        // operation but an empty number.
        Assert.Equal(["d-2", "d-1"], a.Movement.Select(item => item.Id));
        Assert.Equal("Ввод в оборот", a.Movement[1].Operation);
        Assert.Equal("", a.Movement[1].Number);
        // Code B's two documents share one timestamp, so there is no single latest document and
        // the result says the retirement information is undetermined.
        Assert.Equal("Информация о выбытии не определена: в единицах разных типов документы", report.Rows[1].Result);
        var c = report.Rows[2];
        // Code C failed in cises/info, so its status stays null and its name falls back to the
        // table row's "Сливки".
        Assert.Null(c.Status);
        Assert.Equal("Сливки", c.ProductName);
        Assert.Equal("История движения пуста; код не найден", c.Result);

        var file = Path.Combine(DataHome, "Передвижение кодов.xlsx");
        CodeHistoryExcel.Save(report.Rows, file);

        using var workbook = new XLWorkbook(file);
        var codes = workbook.Worksheet("Коды");
        // The codes sheet has one line per report row under its header; row 5 is empty because
        // there are only three rows.
        Assert.Equal(["Код", "Статус", "Товар", "Группа", "Результат"], codes.Row(1).Cells(1, 5).Select(cell => cell.GetString()));
        Assert.Equal([CodeA, "введён в оборот", "Молоко 1 л", "milk", a.Result], codes.Row(2).Cells(1, 5).Select(cell => cell.GetString()));
        Assert.Equal([CodeC, "", "Сливки", "milk", c.Result], codes.Row(4).Cells(1, 5).Select(cell => cell.GetString()));
        Assert.True(codes.Row(5).IsEmpty());
        var movement = workbook.Worksheet("Движение");
        Assert.Equal(["Код", "Дата", "Операция", "Статус", "Номер документа", "Идентификатор"],
            movement.Row(1).Cells(1, 6).Select(cell => cell.GetString()));
        // The movement date is written as a real date cell, holding the UTC timestamp converted to
        // local time.
        Assert.Equal(new DateTimeOffset(2024, 3, 3, 12, 30, 0, TimeSpan.Zero).LocalDateTime, movement.Cell(2, 2).GetDateTime());
        Assert.Equal([CodeA, "Ввод в оборот: производство в РФ", "введён в оборот", "УПД-2", "d-2"],
            new[] { 1, 3, 4, 5, 6 }.Select(column => movement.Cell(2, column).GetString()));
        // Each code's movements take consecutive lines: two for A, two for B and none for C, whose
        // history is empty.
        Assert.Equal([CodeA, CodeA, CodeB, CodeB], Enumerable.Range(2, 4).Select(line => movement.Cell(line, 1).GetString()));
        Assert.True(movement.Row(6).IsEmpty());
    }

    [Fact]
    public async Task A_table_without_codes_gives_no_rows_and_asks_nothing()
    {
        // The handler fails every call with status 500, and its request log would show any call
        // that was made.
        var handler = new TrueApiStandIn(_ => TrueApiStandIn.Json("[]", HttpStatusCode.InternalServerError));
        var report = new CodeHistoryReport(TrueApiStandIn.Client(handler), [new CisResult { Cis = "" }, new CisResult { Cis = "  " }]);
        var progress = new List<int>();

        await report.LoadAsync(progress.Add, CancellationToken.None);

        // Codes made only of whitespace are skipped before loading, so there are no rows, no
        // progress reports and no requests.
        Assert.Empty(report.Rows);
        Assert.Empty(progress);
        Assert.Empty(handler.Requests);
    }
}
