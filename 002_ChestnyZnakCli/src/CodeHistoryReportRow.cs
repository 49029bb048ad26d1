using ClosedXML.Excel;

namespace ChestnyZnakCli;

/// <summary>
/// One code of the movement report: what cises/info tells of it (Status stays null while the code
/// is not found) and its movements with the documents they refer to.
/// </summary>
sealed class CodeHistoryReportRow {
    public CodeHistoryReportRow(string code) {
        Code = code;
    }

    public string Code { get; }
    public string? ProductName { get; set; }
    public string? Group { get; set; }
    public string? Status { get; set; }
    public string Result { get; set; } = "";
    public IReadOnlyList<CodeHistoryEvent> Movement { get; private set; } = [];

    /// <summary>
    /// Takes the code's movements (newest first, their documents already looked up) and states the
    /// latest document as the history window does: only one that no other document equals or
    /// outdates.
    /// </summary>
    internal void SetHistory(List<CisMovement> events) {
        Movement = events.Select(x => new CodeHistoryEvent(x.EventTime?.LocalDateTime, x.OperationName ?? "",
            string.IsNullOrWhiteSpace(x.Status) ? "" : CisStatuses.ToRu(x.Status), x.Document?.InvoiceNumber ?? "",
            x.DocumentId ?? "")).ToList();
        var history = new CisCodeHistory(events);
        Result = events.Count == 0 ? "История движения пуста"
            : !history.HasDocument ? "Документ выбытия не подтверждён историей"
            : history.Latest is not { } latest ? "Информация о выбытии не определена: в единицах разных типов документы"
            : $"Последний документ: {latest.OperationName}"
              + (string.IsNullOrWhiteSpace(latest.Document?.InvoiceNumber) ? "" : ", № " + latest.Document.InvoiceNumber)
              + $", идентификатор {latest.DocumentId}";
    }
}

/// <summary>The movement report as a workbook: a sheet of the codes and a sheet of their movements.</summary>
static class CodeHistoryExcel {
    public static void Save(List<CodeHistoryReportRow> rows, string path) {
        using var workbook = new XLWorkbook();
        var codes = workbook.AddWorksheet("Коды");
        Header(codes, "Код", "Статус", "Товар", "Группа", "Результат");
        var line = 1;
        foreach (var row in rows) {
            line++;
            codes.Cell(line, 1).Value = row.Code;
            codes.Cell(line, 2).Value = row.Status ?? "";
            codes.Cell(line, 3).Value = row.ProductName ?? "";
            codes.Cell(line, 4).Value = row.Group ?? "";
            codes.Cell(line, 5).Value = row.Result;
        }
        Widths(codes, 50, 22, 50, 14, 70);

        var movement = workbook.AddWorksheet("Движение");
        Header(movement, "Код", "Дата", "Операция", "Статус", "Номер документа", "Идентификатор");
        line = 1;
        foreach (var row in rows) {
            foreach (var item in row.Movement) {
                line++;
                movement.Cell(line, 1).Value = row.Code;
                if (item.Date is { } date) {
                    movement.Cell(line, 2).Value = date;
                    movement.Cell(line, 2).Style.DateFormat.Format = "dd.MM.yyyy HH:mm";
                }
                movement.Cell(line, 3).Value = item.Operation;
                movement.Cell(line, 4).Value = item.Status;
                movement.Cell(line, 5).Value = item.Number;
                movement.Cell(line, 6).Value = item.Id;
            }
        }
        Widths(movement, 50, 17, 40, 22, 20, 40);
        workbook.SaveAs(path);

        static void Header(IXLWorksheet sheet, params string[] titles) {
            for (var i = 0; i < titles.Length; i++) {
                sheet.Cell(1, i + 1).Value = titles[i];
            }
            sheet.Row(1).Style.Font.Bold = true;
            sheet.SheetView.FreezeRows(1);
        }

        static void Widths(IXLWorksheet sheet, params double[] widths) {
            for (var i = 0; i < widths.Length; i++) {
                sheet.Column(i + 1).Width = widths[i];
            }
        }
    }
}
