/*
 * Builds one export row per marking code and writes the rows to an XLSX sheet with ClosedXML.
 * GTIN, product name and 10-digit TNVED come from CIS details and are then filled from a product
 * card. Empty fields are written with placeholder text. The file is saved through a temporary file
 * that then replaces the destination.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;

namespace ChestnyZnakCli;

internal sealed record AtkExportRow(string Code, string Gtin, string ProductName, string Tnved)
{
   public bool MissingDetails => ProductName.Length == 0 || Tnved.Length == 0;

   public static AtkExportRow FromCode(string code, string group, CisInfoDetail? info = null)
   {
      string product;
      // A GTIN from the details is normalized first. If that gives an empty string, the GTIN is
      // extracted from the code itself using the group.
      string normalized = LabelCatalogData.NormalizeGtin(info?.Gtin);
      if (normalized.Length == 0)
         normalized = LabelPrintWindow.ExtractGtin(code, group);
      product = info?.TnVedEaes?.Trim() ?? "";
      string cis = code;
      string gtin = normalized;
      string name = info?.ProductName?.Trim() ?? "";
      // Only exactly ten ASCII digits are kept. A trimmed value like "6403 99" becomes empty,
      // which makes MissingDetails true.
      string tnved =
         product.Length == 10 && product.All<char>(char.IsAsciiDigit)
            ? product
            : "";
      return new AtkExportRow(cis, gtin, name, tnved);
   }

   public AtkExportRow WithCard(ProductCardInfo card)
   {
      // Card values fill only empty fields, so values from the details win. The card's Tnved10 is
      // not checked for format here.
      AtkExportRow x = this with
      {
         ProductName = ProductName.Length > 0 ? ProductName : card.ProductTitle?.Trim() ?? "",
         Tnved = Tnved.Length > 0 ? Tnved : card.Tnved10 ?? ""
      };
      return x;
   }
}

// XLSX: two auxiliary header rows, fixed column names, then one CIS per row.
internal static class AtkExcel
{
   public static void Save(string path, string number, IReadOnlyList<AtkExportRow> rows)
   {
      using XLWorkbook workbook = new XLWorkbook();
      IXLWorksheet worksheet = workbook.AddWorksheet("CIS");
      worksheet.Cell("A1").Value = "Код маркировки или агрегации";
      worksheet.Cell("A2").Style.NumberFormat.Format = "@";
      // A2 is set to text format before the number is written, so the number stays as text.
      worksheet.Cell("A2").Value = number;
      worksheet.Range("A1:C2").Style.Font.Bold = true;
      worksheet.Range("A1:C2").Style.Font.FontSize = 14;
      worksheet.Row(1).Height = 24;
      worksheet.Cell("A3").Value = "Код";
      worksheet.Cell("B3").Value = "Наименование товара";
      worksheet.Cell("C3").Value = "Номер в ТНВЭД ЕАЭС (ТН ВЭД)";
      IXLRange range = worksheet.Range("A3:C3");
      range.Style.Fill.BackgroundColor = XLColor.FromHtml("#1B6E4B");
      range.Style.Font.FontColor = XLColor.White;
      range.Style.Font.Bold = true;
      worksheet.Column(1).Width = 52.0;
      worksheet.Column(2).Width = 70.0;
      worksheet.Column(3).Width = 18.0;
      // Text format keeps long numeric codes from being stored as numbers.
      worksheet.Range(4, 1, 3 + rows.Count, 3).Style.NumberFormat.Format = "@";
      for (int i = 0; i < rows.Count; i++)
      {
         AtkExportRow rw = rows[i];
         worksheet.Cell(i + 4, 1).Value = rw.Code;
         worksheet.Cell(i + 4, 2).Value = (rw.ProductName.Length > 0) ? rw.ProductName : "нет сведений";
         worksheet.Cell(i + 4, 3).Value = (rw.Tnved.Length > 0) ? rw.Tnved : "нет сведений";
      }
      worksheet.Range(3, 1, 3 + rows.Count, 3).SetAutoFilter();
      worksheet.SheetView.FreezeRows(3);
      string directory = global::System.IO.Path.GetDirectoryName(global::System.IO.Path.GetFullPath(path));
      // The save goes to a uniquely named file in the same directory, which is then moved over the
      // destination, so the destination changes only after a complete save. The finally block
      // removes the temporary file if the save or the move fails.
      string text = global::System.IO.Path.Combine(directory, $"~{(global::System.Guid.NewGuid())}.xlsx");
      try
      {
         workbook.SaveAs(text);
         File.Move(text, path, true);
      }
      finally
      {
         if (File.Exists(text))
            File.Delete(text);
      }
   }
}
