/*
 * Handles the box-label layout and printing. The layout is kept in one JSON file, with a built-in
 * default used whenever that file is absent or unreadable. Label items are built from planned
 * aggregates. Show runs a loop that opens a preview and, on request, a designer, then reopens the
 * preview with the saved layout. Printing asks before reprinting labels already recorded in the
 * history, sizes the print ticket to the layout, and records the items only after the document has
 * been sent.
 */
using System.IO;
using System.Text.Json;

using System.Windows.Controls;
using System.Windows.Documents;
using System.Printing;

namespace ChestnyZnakCli;

public static class BoxLabel
{
    public const string LayoutName = "Этикетка короба (КИТУ)";

    private static string LayoutPath => AppDataPaths.Combine("boxLabelLayout.json");

    /// <summary>
    /// The "catalogField" elements read their text from the Fields keys that CreateItem fills,
    /// "unitCount" and "sscc".
    /// </summary>
    public static LabelLayoutSettings CreateDefaultLayout() => new()
    {
        Name = LayoutName,
        WidthMm = 100,
        HeightMm = 100,
        Elements = new List<LabelElementSetting>
        {
            new(LabelRenderSettings.Humming, "Код короба", true, "", 3, 55, 94, 32, 0),
            new(LabelRenderSettings.StaticText, "Заголовок", true, "", 5, 5, 42, 9, 18) { StaticText = "ЭТИКЕТКА НА КОРОБ ДЕТСКАЯ", Bold = true },
            new(LabelRenderSettings.ProductName, "Наименование товара", true, "", 5, 15, 42, 15, 34) { Bold = true },
            new("catalogField", "Вид групповой упаковки", true, "0.95mm", 52, 15, 43, 12, 14) { FieldKey = "unitCount" },
            new(LabelRenderSettings.StaticText, "Срок годности", true, "", 5, 31, 90, 22, 14) { Bold = true },
            new("catalogField", "Кол-во единиц внутри", true, "", 5, 88, 90, 9, 13) { FieldKey = "sscc", HorizontalTextAlignment = LabelRenderSettings.CenterValue },
        },
    };

    /// <summary>
    /// Any exception while reading, parsing or validating the file falls back to the default
    /// layout, so callers always get a layout.
    /// </summary>
    public static LabelLayoutSettings LoadLayout()
    {
        try
        {
            if (File.Exists(LayoutPath))
            {
                var s = JsonSerializer.Deserialize<LabelLayoutSettings>(File.ReadAllText(LayoutPath));
                if (s != null) { LabelLayoutStore.Validate(s); return s; }
            }
        }
        catch { }
        return CreateDefaultLayout();
    }

    /// <summary>
    /// Validation runs first, so a rejected layout throws before anything is written. Writing to a
    /// .tmp file and then moving it over the target means an interrupted write leaves the previous
    /// file in place.
    /// </summary>
    public static void SaveLayout(LabelLayoutSettings layout)
    {
        LabelLayoutStore.Validate(layout);
        Directory.CreateDirectory(Path.GetDirectoryName(LayoutPath)!);
        var tmp = LayoutPath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(layout));
        File.Move(tmp, LayoutPath, true);
    }

    public static void ResetLayout()
    {
        // With the file gone, the next LoadLayout returns CreateDefaultLayout(). Failures to
        // delete are ignored.
        try { if (File.Exists(LayoutPath)) File.Delete(LayoutPath); } catch { }
    }

    /// <summary>
    /// The number is supplied by the caller and is not checked for uniqueness here. Fields carries
    /// the unit count and the SSCC text that the catalog fields of the layout display.
    /// </summary>
    public static LabelCodeItem CreateItem(PlannedAggregate aggregate, int number, string productName, string companyPrefix) =>
        new()
        {
            Code = aggregate.Code,
            Gtin = aggregate.Gtin,
            ProductName = productName,
            SequenceNumber = number,
            Fields =
            {
                ["unitCount"] = aggregate.Units.Count.ToString(),
                ["sscc"] = Sscc.Format(aggregate.Code, companyPrefix)
            }
        };

    /// <summary>
    /// Returns the layout in effect when the preview is finally closed without choosing edit. That
    /// may be a layout the designer saved during this call. onDone runs after each successful print
    /// or PDF save.
    /// </summary>
    public static LabelLayoutSettings Show(System.Windows.Window owner, List<LabelCodeItem> items, LabelLayoutSettings layout, Action? onDone = null)
    {
        while (true)
        {
            // The edit flag is reset on each pass. Only the edit callback sets it, and closing the
            // preview any other way ends the loop.
            var edit = false;
            var preview = new LabelBatchPreview(items, layout, p =>
            {
                if (Print(p, items, layout))
                    onDone?.Invoke();
            }, async p =>
            {
                // Box numbers come from the caller, so the labels go to one file, as numbered.
                if (await LabelPdfSaver.SaveAsync(items, layout, p, true) != null)
                    onDone?.Invoke();
            }, keepNumbers: true, editCallback: p =>
            {
                edit = true;
                p.Close();
            })
            { Owner = owner };
            preview.ShowDialog();
            if (!edit) return layout;
            // If the designer is cancelled, the loop reopens the preview with the unchanged
            // layout.
            var designer = new LabelDesignerWindow(items, layout, true) { Owner = owner };
            if (designer.ShowDialog() == true)
            {
                SaveLayout(designer.Layout);
                layout = designer.Layout;
            }
        }
    }

    /// <summary>
    /// Returns true only when the document was actually sent. Declining the reprint warning or
    /// cancelling the printer picker returns false, so Show does not call onDone.
    /// </summary>
    private static bool Print(System.Windows.Window owner, List<LabelCodeItem> items, LabelLayoutSettings layout)
    {
        var repeated = LabelPrintHistory.CountPreviouslyPrinted(items);
        // The default button is No, so only an explicit Yes goes on to print labels already
        // printed.
        if (repeated > 0 && System.Windows.MessageBox.Show(owner,
                $"{repeated} из {items.Count} этикеток уже печатались.{Environment.NewLine}{Environment.NewLine}Повторная этикетка может физически отличаться от уже нанетрезанной. Продолжить?",
                "Печать",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning,
                System.Windows.MessageBoxResult.No) != System.Windows.MessageBoxResult.Yes)
            return false;
        var dialog = PrinterPicker.Choose(owner,
            new LabelDocumentPaginator(items, layout),
            layout.WidthMm,
            layout.HeightMm);
        if (dialog == null)
            return false;
        // The page size is in 1/96-inch units: millimetres × 96 / 25.4. For example, 100 mm
        // becomes about 377.95, which matches the default 100 × 100 label.
        dialog.PrintTicket ??= new System.Printing.PrintTicket();
        dialog.PrintTicket.PageOrientation = System.Printing.PageOrientation.Portrait;
        dialog.PrintTicket.PageMediaSize = new System.Printing.PageMediaSize(
            layout.WidthMm * 96 / 25.4,
            layout.HeightMm * 96 / 25.4);

        // A fresh paginator is passed for the actual print, separate from the one the picker
        // received.
        dialog.PrintDocument(new LabelDocumentPaginator(items, layout), $"Этикетки {items.Count} шт.");
        // History is written only after PrintDocument returns. If that call throws, these items
        // are not counted as printed by a later CountPreviouslyPrinted.
        LabelPrintHistory.Record(items);
        System.Windows.MessageBox.Show(owner, $"Отправлено на печать {items.Count} этикеток.", "Печать", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        return true;
    }
}
