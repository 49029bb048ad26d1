/*
 * Picks an importer from the lower-cased file extension and wraps the layout with a short Russian
 * note on what was carried over. The native, FR3 and MXL readers run synchronously after one
 * cancellation check, while the PDF reader is awaited and receives the token itself. MXL also
 * needs a label size from a caller-supplied callback, and the open-file dialog reuses the same
 * filter.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace ChestnyZnakCli;

/// <summary>
/// Результат импорта макета. <see cref="Description"/> кратко описывает, что было перенесено.
/// </summary>
public sealed record LabelTemplateImportResult(LabelLayoutSettings Layout, string Description);

/// <summary>
/// Загрузка макетов по расширению файла: родной формат MarkAssist, PDF от MarkPrint,
/// FastReport FR3 и макеты MXL.
/// </summary>
public static class LabelTemplateImporter
{
    /// <summary>
    /// Display name and pattern pairs are separated by '|', as OpenFileDialog expects, and the
    /// first pair is shown by default.
    /// </summary>
    public const string FileFilter =
        "Все поддерживаемые макеты|*.markassist-label;*.pdf;*.fr3;*.mxl" +
        "|Макет ДатаЗнак (*.markassist-label)|*.markassist-label" +
        "|PDF, FR3, MXL|*.pdf;*.fr3;*.mxl" +
        "|Все файлы|*.*";

    public static async System.Threading.Tasks.Task<LabelTemplateImportResult> ImportAsync(
        string path,
        System.Threading.CancellationToken token,
        Func<(double Width, double Height)?>? promptMxlSizeMm = null)
    {
        // Lower-casing makes matching case-insensitive, so "LABEL.PDF" takes the PDF branch. A
        // path with an unlisted extension, or none, reaches the final throw.
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension == ".markassist-label")
        {
            token.ThrowIfCancellationRequested();
            return new LabelTemplateImportResult(LabelTemplateExchange.Import(path), "родной макет MarkAssist");
        }

        if (extension == ".pdf")
        {
            var pdf = await PdfLabelImporter.ImportAsync(path, token);
            var layout = pdf.Layout;
            string description = string.Concat(
                "перенесены текст, даты, прямоугольники, координаты и векторные коды Data Matrix; ",
                pdf.PageCount > 1 ? $"страниц: {pdf.PageCount}" : "страница 1",
                "; GTIN этикетки: ",
                pdf.Layout.SourceGtin,
                "; при клике по чёрной метке работает сопоставление со строками кодов из буфера");
            return new LabelTemplateImportResult(layout, description);
        }

        if (extension == ".fr3")
        {
            token.ThrowIfCancellationRequested();
            return new LabelTemplateImportResult(Fr3LabelImporter.Import(path), "FastReport FR3; перенесены текст и изображения страницы с ленивой загрузкой бинарных объектов");
        }

        if (extension == ".mxl")
        {
            token.ThrowIfCancellationRequested();
            // A missing callback and a callback returning null both count as the user declining,
            // so the import ends with OperationCanceledException rather than an error.
            var mmSize = promptMxlSizeMm?.Invoke();
            if (mmSize == null)
                throw new OperationCanceledException("Импорт файла MXL отменён: не указан размер этикетки.");
            var layout = MxlLabelImporter.Import(path, mmSize.Value.Width, mmSize.Value.Height);
            // The description counts only product-name, size and gtin elements, and notes whether
            // a Data Matrix element exists.
            bool hasCode = layout.Elements.Any(e => e.Key == LabelElementKind.Dm);
            return new LabelTemplateImportResult(
                layout,
                MxlLabelImporter.Describe(layout.Elements.Count(e => e.Key is LabelRenderSettings.ProductName or LabelRenderSettings.Size or "gtin"), hasCode));
        }

        throw new InvalidOperationException("Неподдерживаемый макет. Используйте PDF от MarkPrint, FR3, MXL или родной MarkAssist-макет.");
    }

    public static OpenFileDialog CreateOpenDialog() => new()
    {
        Filter = FileFilter,
        Title = "Добавить макет из PDF, FR3, MXL или MarkAssist",
        Multiselect = false,
    };
}
