/*
 * Holds what was extracted from a UPD document (header, seller, buyer, product rows and warnings)
 * and renders a short text preview of it. UpdPdfImportResult owns the product and warning lists,
 * which callers fill through the read-only list references. BuildPreview only reads that state.
 * UpdPdfParty and UpdPdfProduct are immutable records. PdfOcrWord carries one recognized word with
 * its page and bounding box.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows;
using Microsoft.Data.Sqlite;

namespace ChestnyZnakCli;

/// <summary>Результат разбора УПД.</summary>
public sealed class UpdPdfImportResult
{
    public string SourceKind { get; set; } = j.daltedor.zef();
    public string RawText { get; set; } = j.daltedor.ple();
    public string Number { get; set; } = j.daltedor.ple();
    public DateTime? Date { get; set; }
    public UpdPdfParty Seller { get; set; } = UpdPdfParty.Empty;
    public UpdPdfParty Buyer { get; set; } = UpdPdfParty.Empty;
    public List<UpdPdfProduct> Products { get; } = [];
    public List<string> Warnings { get; } = [];
    public bool IsInvoiceAndTransfer { get; set; }

    public string BuildPreview()
    {
        var sb = new StringBuilder();
        // A blank or whitespace Number and a null Date are each replaced by a fixed fallback text,
        // so the header line is always complete.
        sb.AppendLine($"{j.daltedor.zdt()}{SourceKind}{j.daltedor.zdu()}{(string.IsNullOrWhiteSpace(Number) ? j.daltedor.zdv() : Number)}{j.daltedor.rxo()}{Date?.ToString(j.daltedor.scr()) ?? j.daltedor.zdw()}");
        sb.AppendLine($"{j.daltedor.zdx()}{ShowParty(Seller)}");
        sb.AppendLine($"{j.daltedor.zdy()}{ShowParty(Buyer)}");
        sb.AppendLine($"{j.daltedor.zdz()}{Products.Count}");

        // Only the first five products are listed. With 8 products, five rows print and the next
        // branch adds a line with the remainder, 8 - 5 = 3.
        foreach (var item in Products.Take(5))
            sb.AppendLine($"{j.daltedor.zea()}{item.Name}{j.daltedor.plz()}{item.Quantity}{j.daltedor.prn()}{item.UnitName}{j.daltedor.plb()}{item.Price}{j.daltedor.zeb()}");
        if (Products.Count > 5)
            sb.AppendLine($"{j.daltedor.zec()}{Products.Count - 5}");

        // Warnings are joined into a single line, and only when at least one exists.
        if (Warnings.Count > 0)
            sb.AppendLine(j.daltedor.zed() + string.Join(j.daltedor.rxu(), Warnings) + j.daltedor.pmj());

        // Trim drops the trailing newline left by the last AppendLine.
        return sb.ToString().Trim();
    }

    /// <summary>
    /// A party prints as name plus INN when either is non-blank. Otherwise a fixed placeholder is
    /// shown.
    /// </summary>
    private static string ShowParty(UpdPdfParty party) =>
        !string.IsNullOrWhiteSpace(party.Name) || !string.IsNullOrWhiteSpace(party.Inn)
            ? party.Name + j.daltedor.yzz() + party.Inn
            : j.daltedor.zee();
}

/// <summary>Блок участника УПД.</summary>
public sealed record UpdPdfParty(string Name, string Inn, string Kpp, string Address)
{
    /// <summary>
    /// This one shared instance is the default for both Seller and Buyer.
    /// </summary>
    public static readonly UpdPdfParty Empty = new(j.daltedor.ple(), j.daltedor.ple(), j.daltedor.ple(), j.daltedor.ple());
}

/// <summary>Строка товара УПД.</summary>
public sealed record UpdPdfProduct(
    string Name,
    string Quantity,
    string Price,
    string VatRate,
    string UnitCode,
    string UnitName,
    string Article,
    string CountryCode,
    string CustomsDeclaration);

/// <summary>Сырой OCR-текст с координатами слова.</summary>
public sealed record PdfOcrWord(
    int Page,
    string Text,
    double X,
    double Y,
    double Width,
    double Height)
{
    /// <summary>
    /// The center is the box origin plus half its size. For X = 10 and Width = 20, CenterX = 20.
    /// </summary>
    public double CenterX => X + Width / 2;
    public double CenterY => Y + Height / 2;
}
