/*
 * Lets the user pick a layout, preview labels for a batch of marking codes and send a chosen range
 * to a printer or to PDF. The constructor keeps only valid, unique codes and fills their GTIN,
 * article and marketplace barcode. It then merges catalog cards it was given and starts a
 * background catalog query for the GTINs still missing. Layout edits go through _layout, which
 * LoadLayoutIntoControls pushes into the controls and ReadControlsIntoLayout pulls back and
 * validates before every preview, save or print. Printing runs in a modal batch preview over a
 * JSON copy of the layout, and _previewClosed makes a catalog load that finishes meanwhile wait
 * until that preview closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Printing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace ChestnyZnakCli;

public partial class LabelPrintWindow : Window
{
    /// <summary>
    /// Raised after labels are handed to the printer or a PDF save succeeds, carrying the printed
    /// items.
    /// </summary>
    public event EventHandler<LabelsPrintQueuedEventArgs>? PrintQueued;

    /// <summary>
    /// When true, the items keep the sequence numbers they arrived with instead of being renumbered
    /// 1..n.
    /// </summary>
    private readonly bool _keepNumbers;
    /// <summary>
    /// Only codes that parse as full marking codes, one per distinct code (ordinal compare), first
    /// occurrence kept.
    /// </summary>
    private readonly List<LabelCodeItem> _items;
    /// <summary>
    /// Holds the same element objects as _layout.Elements, so grid edits change the layout's
    /// elements in place.
    /// </summary>
    private readonly ObservableCollection<LabelElementSetting> _elements = new();
    private readonly NationalCatalogClient? _catalogClient;
    /// <summary>
    /// Non-null only while a catalog load runs; it blocks a second load and is cancelled when the
    /// window closes.
    /// </summary>
    private CancellationTokenSource? _catalogLoad;
    /// <summary>
    /// Non-null while the print preview dialog is open; catalog loads await its task before
    /// changing the items.
    /// </summary>
    private TaskCompletionSource? _previewClosed;
    private LabelLayoutSettings _layout;
    /// <summary>
    /// Set while the constructor fills TemplateCombo, so the selection change it causes does not
    /// reload a template.
    /// </summary>
    private bool _loadingTemplates;
    public LabelPrintWindow(IEnumerable<LabelCodeItem> items, NationalCatalogClient? catalogClient = null,
        bool keepNumbers = false, LabelLayoutSettings? layout = null,
        IEnumerable<ProductCardInfo>? loadedCards = null)
    {
        _keepNumbers = keepNumbers;
        InitializeComponent();
        // Codes that fail MarkingCodeStructure validation are dropped silently; only repeats are
        // reported to the user.
        var allFullCodes = items.Where(x => IsFullMarkingCode(x.Code, x.ProductGroup)).ToList();
        // Counts repeats as total minus distinct, e.g. 5 valid codes with 3 distinct values gives
        // 2 duplicates for the status line.
        var duplicates = allFullCodes.Count - allFullCodes.Select(x => x.Code).Distinct(StringComparer.Ordinal).Count();
        _items = allFullCodes
            .GroupBy(x => x.Code, StringComparer.Ordinal).Select(x => x.First()).ToList();
        _catalogClient = catalogClient;
        // A window with no printable code is never shown; the caller gets the exception instead.
        if (_items.Count == 0) throw new InvalidOperationException(Txt.Get("LabelWindow.NoFullCodes"));
        foreach (var item in _items)
        {
            item.Gtin = ExtractGtin(item.Code, item.ProductGroup);
            // A blank article takes the first non-blank group value in the order Model, Art,
            // Model2, ColorRouteSize, else the no-value text.
            if (string.IsNullOrWhiteSpace(item.Article))
                item.Article = new[] { LabelFields.Model, LabelFields.Art, LabelFields.Model2, LabelFields.ColorRouteSize }
                    .Select(key => item.GroupValues.GetValueOrDefault(key))
                    .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))
                    ?? Txt.Get("Common.NoValue");
        }
        var marketplaceBarcodes = MarketplaceBarcodeStore.Load();
        foreach (var item in _items)
            if (marketplaceBarcodes.TryGetValue(item.Gtin, out var marketplaceBarcode))
                item.MarketplaceBarcode = marketplaceBarcode;
        // Renumbering follows the order after dedup, so the first kept code becomes 1.
        if (!_keepNumbers)
            for (var i = 0; i < _items.Count; i++) _items[i].SequenceNumber = i + 1;
        // Cards passed in are converted once into field sets keyed by normalized GTIN, so items
        // sharing a GTIN reuse them.
        var catalogFields = new Dictionary<string, LabelCodeItem>(StringComparer.Ordinal);
        foreach (var card in loadedCards ?? Array.Empty<ProductCardInfo>())
        {
            var fields = new LabelCodeItem();
            LabelCatalogData.Apply(fields, card);
            catalogFields[LabelCatalogData.NormalizeGtin(card.Gtin)] = fields;
        }
        // Catalog field maps replace the item's maps outright, while the named properties are
        // filled only where still blank.
        foreach (var item in _items)
            if (catalogFields.TryGetValue(item.Gtin, out var fields))
            {
                item.Fields = fields.Fields; item.FieldNames = fields.FieldNames;
                if (string.IsNullOrWhiteSpace(item.ProductName)) item.ProductName = fields.ProductName;
                if (string.IsNullOrWhiteSpace(item.Article)) item.Article = fields.Article;
                if (string.IsNullOrWhiteSpace(item.Size)) item.Size = fields.Size;
                if (string.IsNullOrWhiteSpace(item.Brand)) item.Brand = fields.Brand;
            }
        // Only 14-character GTINs not covered by the given cards are queried later; a shorter or
        // empty GTIN is never sent.
        var missingGtins = _items.Select(i => i.Gtin).Where(g => g.Length == 14 && !catalogFields.ContainsKey(g)).Distinct(StringComparer.Ordinal).ToList();
        _layout = layout ?? LabelLayoutStore.Load();
        LoadLayoutIntoControls();
        _loadingTemplates = true;
        var templates = LabelTemplateLibrary.Load().Keys.OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToList();
        // The current layout name is kept selectable even when the library has no template under
        // it.
        if (!templates.Contains(_layout.Name)) templates.Insert(0, _layout.Name);
        TemplateCombo.ItemsSource = templates;
        TemplateCombo.SelectedItem = _layout.Name;
        _loadingTemplates = false;
        UpdateNumberingCheckBox();
        PreviewItemCombo.ItemsSource = _items;
        PreviewItemCombo.SelectedIndex = 0;
        CountTextBox.Text = _items.Count.ToString();
        CodesCountText.Text = Txt.Format("LabelWindow.CodesFound", _items.Count);
        if (duplicates > 0) StatusText.Text = Txt.Format("LabelWindow.DuplicatesRemoved", duplicates);
        // The catalog query waits for Loaded so the window is shown before the network call
        // starts.
        if (missingGtins.Count > 0) Loaded += async (_, _) => await EnrichFromCatalogAsync(missingGtins);
        Closed += (_, _) => _catalogLoad?.Cancel();
    }

    public static bool IsFullMarkingCode(string? code) => IsFullMarkingCode(code, null);

    /// <summary>
    /// A code counts as full only if MarkingCodeStructure parses it as valid for the given product
    /// group; the overloads without a group pass null.
    /// </summary>
    public static bool IsFullMarkingCode(string? code, string? group) => MarkingCodeStructure.Parse(code, group).IsValid;

    public static string ExtractGtin(string? code) => ExtractGtin(code, null);

    public static string ExtractGtin(string? code, string? group) => MarkingCodeStructure.Parse(code, group).Gtin;

    private async Task EnrichFromCatalogAsync(List<string>? gtins = null)
    {
        // Returns early when a load is already running, so repeated reload clicks start no
        // parallel queries.
        if (_catalogLoad is not null) return;
        // Without a catalog client nothing is fetched, but the preview is still drawn from the
        // local data.
        if (_catalogClient is null) { RefreshPreview(); return; }
        // With no list given, as from the reload button, every distinct 14-character GTIN is
        // queried again.
        gtins ??= _items.Select(x => x.Gtin).Where(x => x.Length == 14).Distinct(StringComparer.Ordinal).ToList();
        if (gtins.Count == 0) return;
        using var load = new CancellationTokenSource(); _catalogLoad = load;
        try
        {
            ReloadCatalogButton.IsEnabled = false; CatalogStatusText.Visibility = Visibility.Visible;
            CatalogStatusText.Text = Txt.Format("LabelWindow.CatalogLoading", gtins.Count);
            var cards = await _catalogClient.GetProductInfoAsync(gtins, cancellationToken: load.Token);
            var foundKeys = cards.Where(x => !string.IsNullOrWhiteSpace(x.Gtin)).Select(x => LabelCatalogData.NormalizeGtin(x.Gtin)).ToHashSet(StringComparer.Ordinal);
            var missing = gtins.Where(g => !foundKeys.Contains(g)).ToList();
            // GTINs absent from the first answer are retried once with addMissingAliases; a
            // failure of that retry is ignored unless the load was cancelled.
            if (missing.Count > 0)
                try { cards.AddRange(await _catalogClient.GetProductInfoAsync(missing, cancellationToken: load.Token, addMissingAliases: true)); }
                catch (Exception) when (!load.IsCancellationRequested) { }
            // Loops because a new print preview may open after the previous one closes; items are
            // not touched while any preview is showing its copied batch.
            for (var liveClose = _previewClosed; liveClose is not null; liveClose = _previewClosed)
                await liveClose.Task.WaitAsync(load.Token);
            load.Token.ThrowIfCancellationRequested();
            // Duplicate cards for one normalized GTIN collapse to the first one returned.
            var byGtin = cards.Where(x => !string.IsNullOrWhiteSpace(x.Gtin)).GroupBy(x => LabelCatalogData.NormalizeGtin(x.Gtin))
                .ToDictionary(x => x.Key, x => x.First(), StringComparer.Ordinal);
            foreach (var item in _items) if (byGtin.TryGetValue(item.Gtin, out var card)) LabelCatalogData.Apply(item, card);
            // Resetting ItemsSource to null first makes the combo rebuild its entries with the new
            // catalog values.
            PreviewItemCombo.ItemsSource = null; PreviewItemCombo.ItemsSource = _items; PreviewItemCombo.SelectedIndex = 0;
            var withdrawn = gtins.Where(g => !byGtin.ContainsKey(g)).ToList();
            // Lists at most five GTINs with no card; e.g. 8 missing shows five and an extra note
            // for the remaining 3.
            CatalogStatusText.Text = Txt.Format("LabelWindow.CatalogResult", byGtin.Count, gtins.Count)
                + (withdrawn.Count == 0 ? "" : Txt.Format("LabelWindow.CatalogUnavailable", string.Join(", ", withdrawn.Take(5)), withdrawn.Count > 5 ? Txt.Format("LabelWindow.CatalogExtra", withdrawn.Count - 5) : ""));
        }
        catch (OperationCanceledException) when (load.IsCancellationRequested) { return; }
        catch (Exception ex) { CatalogStatusText.Text = Txt.Get("LabelWindow.CatalogPreviousReplacement") + AppErrorLog.ForUser(ex); }
        finally { _catalogLoad = null; ReloadCatalogButton.IsEnabled = true; }
        // Reached after success or a reported error, so the preview always reflects what was
        // applied.
        RefreshPreview();
    }
    /// <summary>
    /// Returns the first non-blank value for the first name that matches an attribute name exactly
    /// (trimmed, case-insensitive). Only if none match exactly does it try substring matches in the
    /// same name order. No attributes or no match gives the no-value text.
    /// </summary>
    private static string FindAttribute(ProductCardInfo card, params string[] names)
    {
        if (card.GoodAttrs is null) return Txt.Get("Common.NoValue");
        foreach (var name in names)
        {
            var exact = card.GoodAttrs.FirstOrDefault(x => string.Equals(x.AttrName?.Trim(), name, StringComparison.CurrentCultureIgnoreCase));
            if (!string.IsNullOrWhiteSpace(exact?.AttrValue)) return exact.AttrValue;
        }
        foreach (var name in names)
        {
            var partial = card.GoodAttrs.FirstOrDefault(x => x.AttrName?.Contains(name, StringComparison.CurrentCultureIgnoreCase) == true);
            if (!string.IsNullOrWhiteSpace(partial?.AttrValue)) return partial.AttrValue;
        }
        return Txt.Get("Common.NoValue");
    }

    /// <summary>
    /// Splits the product name on commas and treats the last part as a size when it is at most 12
    /// characters and contains a digit. For "Shirt, AB-1, 42" the size becomes "42" and the article
    /// "AB-1"; for a single part "Shirt" the article becomes "Shirt". Size and article are set only
    /// when blank.
    /// </summary>
    private static void FillFromProductName(LabelCodeItem item)
    {
        if (string.IsNullOrWhiteSpace(item.ProductName)) return;
        var parts = System.Text.RegularExpressions.Regex.Matches(item.ProductName,
                @"([^,]+)")
            .Select(x => x.Groups[1].Value.Trim()).Where(x => x.Length > 0).ToList();
        if (parts.Count == 0) return;
        var last = parts[^1];
        var looksLikeSize = last.Length <= 12 && last.Any(char.IsDigit);
        if (string.IsNullOrWhiteSpace(item.Size) && looksLikeSize) item.Size = last;
        if (!string.IsNullOrWhiteSpace(item.Article)) return;
        if (parts.Count >= 2) item.Article = parts[^2];
        else if (!looksLikeSize) item.Article = last;
    }

    private void TemplateCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores the selection raised while the constructor fills the list, and any non-string
        // selection.
        if (_loadingTemplates || TemplateCombo.SelectedItem is not string name) return;
        try
        {
            // A name that is not in the library, such as the current layout's name added by the
            // constructor, leaves the layout unchanged.
            if (!LabelTemplateLibrary.Load().TryGetValue(name, out var selectedTemplate))
                return;
            _layout = selectedTemplate;
            UpdateNumberingCheckBox();
            LoadLayoutIntoControls();
            RefreshPreview();
            StatusText.Text = Txt.Format("LabelWindow.TemplateOpened", name);
        }
        catch (Exception ex) { MessageBox.Show(this, AppErrorLog.ForUser(ex), Txt.Get("Common.Error"), MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void NumberingCheckBox_Click(object sender, RoutedEventArgs e)
    {
        // Every numbering element gets the same visibility, so the layout's numbering is turned
        // fully on or off.
        foreach (var element in _layout.Elements.Where(x => x.Key == LabelElementKind.Num))
            element.Visible = NumberingCheckBox.IsChecked == true;
        // Reloading the controls shows the changed visibility in the element grid.
        LoadLayoutIntoControls(); RefreshPreview();
    }

    private void UpdateNumberingCheckBox()
    {
        var hasNumbering = _layout.Elements.Any(x => x.Key == LabelElementKind.Num);
        // Without a numbering element in the layout the checkbox and PrintDataGroup are hidden,
        // not just disabled.
        NumberingCheckBox.Visibility = PrintDataGroup.Visibility = hasNumbering ? Visibility.Visible : Visibility.Collapsed;
        NumberingCheckBox.IsChecked = _layout.Elements.Any(x => x.Key == LabelElementKind.Num && x.Visible);
    }
    private void LoadLayoutIntoControls()
    {
        // Sizes are shown with up to two decimals in the current culture; TryNumber reads them
        // back in that culture first.
        WidthTextBox.Text = _layout.WidthMm.ToString("0.##");
        HeightTextBox.Text = _layout.HeightMm.ToString("0.##");
        ProductionDateTextBox.Text = _layout.ProductionDate;
        CustomTextBox.Text = _layout.CustomText;
        // Refilled rather than replaced, so the grid keeps a single collection instance across
        // layout changes.
        _elements.Clear();
        foreach (var e in _layout.Elements) _elements.Add(e);
        ElementsGrid.ItemsSource = _elements;
        UpdateNumberingCheckBox();
    }

    private void ReadControlsIntoLayout()
    {
        // Commits the open cell and then its row so values still being typed reach the element
        // objects before they are copied.
        ElementsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        ElementsGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // Dimension input that does not parse throws before any layout field changes; Validate
        // runs last on the updated layout.
        if (!TryNumber(WidthTextBox.Text, out var width) || !TryNumber(HeightTextBox.Text, out var height))
            throw new InvalidOperationException(Txt.Get("LabelWindow.InvalidDimensions"));
        _layout.WidthMm = width; _layout.HeightMm = height;
        _layout.ProductionDate = ProductionDateTextBox.Text.Trim();
        _layout.CustomText = CustomTextBox.Text;
        _layout.Elements = _elements.ToList();
        LabelLayoutStore.Validate(_layout);
    }

    /// <summary>
    /// Tries the current culture first and falls back to the invariant one, e.g. "40.5" under a
    /// comma-decimal culture fails first, then parses as 40.5.
    /// </summary>
    private static bool TryNumber(string text, out double value) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
        || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    private void ApplyButton_Click(object sender, RoutedEventArgs e)
    {
        try { ReadControlsIntoLayout(); RefreshPreview(); StatusText.Text = Txt.Get("LabelWindow.LayoutApplied"); }
        catch (Exception ex) { MessageBox.Show(this, AppErrorLog.ForUser(ex), Txt.Get("Common.Invalid"), MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void ResetButton_Click(object sender, RoutedEventArgs e)
    {
        // Only this reset asks for confirmation; the preset buttons replace the layout at once.
        if (MessageBox.Show(this, Txt.Get("LabelWindow.ResetConfirm"), Txt.Get("Common.Reset"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        _layout = new LabelLayoutSettings();
        LoadLayoutIntoControls(); RefreshPreview();
    }

    private void Preset40x58Button_Click(object sender, RoutedEventArgs e)
    {
        // Replaces the layout with the default settings, discarding unsaved edits without asking.
        _layout = new LabelLayoutSettings();
        LoadLayoutIntoControls(); RefreshPreview();
    }
    private void Preset20x20Button_Click(object sender, RoutedEventArgs e) => ApplyCompactPreset(20, 20, 2, 1, 16);
    private void Preset23x20Button_Click(object sender, RoutedEventArgs e) => ApplyCompactPreset(23, 20, 3, 1, 17);

    /// <summary>
    /// Keeps only the data matrix visible and places it by the given millimetres. For 20x20 the 16
    /// mm matrix at (2,1) leaves 2 mm right and 3 mm below; for 23x20 the 17 mm matrix at (3,1)
    /// leaves 3 mm right and 2 mm below. Hidden elements get a 1 mm-inset strip 3 mm high so they
    /// fit if re-enabled.
    /// </summary>
    private void ApplyCompactPreset(double width, double height, double matrixX, double matrixY, double matrixSize)
    {
        _layout = new LabelLayoutSettings { WidthMm = width, HeightMm = height };
        foreach (var element in _layout.Elements)
        {
            element.Visible = element.Key == LabelElementKind.Dm;
            if (element.Key == LabelElementKind.Dm)
            {
                element.XMm = matrixX; element.YMm = matrixY;
                element.WidthMm = matrixSize; element.HeightMm = matrixSize;
            }
            else
            {
                element.XMm = 1; element.YMm = 1; element.WidthMm = width - 2; element.HeightMm = 3;
            }
        }
        LoadLayoutIntoControls(); RefreshPreview();
    }

    private void SaveLayoutButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ReadControlsIntoLayout();
            // The stored layout is read before the library save and written back afterwards when
            // its name differs from the saved template's, leaving it as it was read.
            var current = LabelLayoutStore.Load();
            LabelTemplateLibrary.Save(_layout);
            if (current.Name != _layout.Name) LabelLayoutStore.Save(current);
            RefreshPreview();
            StatusText.Text = Txt.Format("LabelWindow.TemplateSaved", _layout.Name);
        }
        catch (Exception ex) { MessageBox.Show(this, AppErrorLog.ForUser(ex), Txt.Get("LabelWindow.SaveFailed"), MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void PreviewItemCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) => RefreshPreview();
    private void ElementsGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        // Deferred because the edited value is not yet committed when the event fires; incomplete
        // input errors are swallowed here and shown by Apply.
        Dispatcher.BeginInvoke(() =>
        {
            try { ReadControlsIntoLayout(); RefreshPreview(); }
            catch { }
        });
    }

    private void RefreshPreview()
    {
        // Called from events that can fire before the named controls exist or when nothing is
        // selected; both cases do nothing.
        if (PreviewHost == null || PreviewItemCombo?.SelectedItem is not LabelCodeItem item) return;
        ProductNameText.Text = item.ProductName;
        ArticleText.Text = item.Article;
        SizeText.Text = item.Size;
        GtinText.Text = item.Gtin;
        PreviewHost.Children.Clear();
        // A template bound to a 14-character source GTIN matches only items with that GTIN; the
        // last argument is true when the item does not match or the template has no source GTIN.
        var importedGtinMatches = _layout.SourceGtin.Length == 14 && item.Gtin == _layout.SourceGtin;
        PreviewHost.Children.Add(LabelVisualFactory.Create(item, _layout, 1, !importedGtinMatches));
    }

    private void PrintButton_Click(object sender, RoutedEventArgs e)
    {
        // One print preview at a time; a second click while it is open does nothing.
        if (_previewClosed is not null) return;
        // Continuations run asynchronously so a waiting catalog load does not resume inside
        // SetResult in the finally block.
        _previewClosed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            var selectedOrNull = PrepareSelection();
            // Null means the user declined printing with missing values; finally still releases
            // the wait.
            if (selectedOrNull is null) return;
            var selected = selectedOrNull.ToList();
            // A JSON round trip gives the preview and both output paths a copy of the layout that
            // later edits in this window cannot change.
            var layout = System.Text.Json.JsonSerializer.Deserialize<LabelLayoutSettings>(
                System.Text.Json.JsonSerializer.Serialize(_layout))!;
            var preview = new LabelBatchPreview(selected, layout,
                selectedPreview => PrintToPrinter(selected, layout, selectedPreview),
                selectedPreview => SavePdfAsync(selected, layout, selectedPreview),
                _keepNumbers);
            preview.Owner = this;
            preview.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, AppErrorLog.ForUser(ex), Txt.Get("LabelWindow.PrintFailed"), MessageBoxButton.OK, MessageBoxImage.Error);
            StatusText.Text = Txt.Get("LabelWindow.PrintFailedStatus");
        }
        finally
        {
            // Completed on every path so EnrichFromCatalogAsync, waiting on this task, can
            // continue.
            _previewClosed.SetResult();
            _previewClosed = null;
        }
    }

    private List<LabelCodeItem>? PrepareSelection()
    {
        ReadControlsIntoLayout();
        // Start is 1-based and count must fit in the rest of the list, e.g. with 10 items and
        // start 4 the count may be 1 to 7, covering items 4 to 10.
        if (!int.TryParse(StartTextBox.Text, out var start) || start < 1 || start > _items.Count)
            throw new InvalidOperationException(Txt.Format("LabelWindow.InvalidStartCode", _items.Count));
        if (!int.TryParse(CountTextBox.Text, out var count) || count < 1 || count > _items.Count - start + 1)
            throw new InvalidOperationException(Txt.Format("LabelWindow.InvalidCount", _items.Count - start + 1));
        var selected = _items.Skip(start - 1).Take(count).ToList();
        EnsureImportedGtinMatches(selected);
        // Marketplace elements without a custom text template need a barcode for every selected
        // item, otherwise printing is refused.
        if (_layout.Elements.Any(e => e.Visible && e.TextTemplate == null
            && e.Key is LabelElementKind.MpQrText or LabelElementKind.Marketplace)
            && selected.Any(i => string.IsNullOrWhiteSpace(i.MarketplaceBarcode)))
            throw new InvalidOperationException(Txt.Get("LabelWindow.NeedMarketplaceBarcodes"));
        // Each visible QR text element has its distinct values checked by
        // LabelBarcode.ValidateValue, so one bad value stops the batch before printing.
        foreach (var element in _layout.Elements.Where(e =>
            e.Visible && e.Key is LabelElementKind.MpQrText or LabelElementKind.QrText))
            foreach (var value in selected.Select(i => LabelVisualFactory.Value(i, _layout, element)).Distinct(StringComparer.Ordinal))
                LabelBarcode.ValidateValue(element, value);
        var suggestedMissing = new HashSet<string>();
        // Collects names of visible elements that would print empty: ExpandText records missing
        // template fields, and color, size, season and route are checked directly.
        foreach (var element in _layout.Elements.Where(e => e.Visible))
        {
            if (element.TextTemplate is not null)
            {
                foreach (var item in selected)
                    LabelVisualFactory.ExpandText(element.TextTemplate, element.TextFields, item, _layout, element, suggestedMissing);
                continue;
            }
            if (element.Key is LabelElementKind.Color or LabelElementKind.Size or LabelElementKind.Season or LabelElementKind.Route
                && selected.Any(i => string.IsNullOrWhiteSpace(LabelVisualFactory.Value(i, _layout, element))))
                suggestedMissing.Add(element.Name);
        }
        // The dialog defaults to No, and any answer but Yes cancels printing by returning null.
        if (suggestedMissing.Count > 0 && MessageBox.Show(this,
            Txt.Get("LabelWindow.MissingMarginalValues") + string.Join(", ", suggestedMissing) + Txt.Get("LabelWindow.MissingMarginalValuesQuestion"),
            Txt.Get("LabelWindow.AutofillTitle"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return null;
        return selected;
    }

    private void PrintToPrinter(List<LabelCodeItem> selected, LabelLayoutSettings layout, Window owner)
    {
        // Labels found in the print history trigger a Yes/No warning with No as default; declining
        // prints nothing.
        var previouslyPrinted = LabelPrintHistory.CountPreviouslyPrinted(selected);
        if (previouslyPrinted > 0)
        {
            if (MessageBox.Show(owner,
                    Txt.Format("LabelWindow.DuplicatePrintMessage", previouslyPrinted, selected.Count),
                    Txt.Get("LabelWindow.DuplicatePrintTitle"), MessageBoxButton.YesNo, MessageBoxImage.Warning,
                    MessageBoxResult.No)
                != MessageBoxResult.Yes)
                return;
        }
        // The paginator given to the picker is separate from the one printed, so each pass pages
        // the items on its own.
        var printerDialog = PrinterPicker.Choose(owner, new LabelDocumentPaginator(selected, layout),
            layout.WidthMm, layout.HeightMm);
        if (printerDialog == null) return;
        printerDialog.PrintTicket ??= new PrintTicket();
        printerDialog.PrintTicket.PageOrientation = PageOrientation.Portrait;
        // Converts millimetres to WPF units at 96 per inch and 25.4 mm per inch, e.g. 58 mm
        // becomes about 219.2 units.
        printerDialog.PrintTicket.PageMediaSize = new PageMediaSize(layout.WidthMm * 96.0 / 25.4,
            layout.HeightMm * 96.0 / 25.4);
        printerDialog.PrintDocument(new LabelDocumentPaginator(selected, layout),
            Txt.Format("LabelWindow.PrintJob", selected.Count));
        // History is recorded and the event raised only after PrintDocument returns; a cancelled
        // picker returns earlier with neither.
        LabelPrintHistory.Record(selected);
        StatusText.Text = Txt.Format("LabelWindow.PrintedCount", selected.Count);
        PrintQueued?.Invoke(this, new LabelsPrintQueuedEventArgs(selected));
        MessageBox.Show(owner, Txt.Format("LabelWindow.SendedToPrinter", selected.Count), Txt.Get("LabelWindow.Printing"),
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private async Task SavePdfAsync(List<LabelCodeItem> selected, LabelLayoutSettings layout, LabelBatchPreview owner)
    {
        // A null message means nothing was saved; if the preview's PDF cancellation was requested
        // its status text is copied here.
        var message = await LabelPdfSaver.SaveAsync(selected, layout, owner, _keepNumbers, LabelPrintHistory.Record);
        if (message == null)
        {
            if (owner.PdfCancellation.IsCancellationRequested) StatusText.Text = owner.PdfStatus;
            return;
        }
        StatusText.Text = message;
        // Recorded on a thread-pool thread so a large history write does not block the UI before
        // the event is raised.
        await Task.Run(() => LabelPrintHistory.Record(selected));
        PrintQueued?.Invoke(this, new LabelsPrintQueuedEventArgs(selected));
    }

    private void DesignerButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The current control values are applied first so the designer opens on what the user
            // sees.
            ReadControlsIntoLayout();
            var designer = new LabelDesignerWindow(_items, _layout, true) { Owner = this };
            if (designer.ShowDialog() == true)
            {
                // Only a dialog result of true replaces the layout with the designer's result.
                _layout = designer.Layout;
                LoadLayoutIntoControls(); RefreshPreview();
            }
        }
        catch (Exception ex) { MessageBox.Show(this, AppErrorLog.ForUser(ex), Txt.Get("LabelWindow.Designer")); }
    }

    private void PreviewAllButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ReadControlsIntoLayout();
            // Shows every item, not the start/count range, using the live layout rather than a
            // copy.
            var preview = new LabelBatchPreview(_items, _layout) { Owner = this };
            preview.ShowDialog();
        }
        catch (Exception ex) { MessageBox.Show(this, AppErrorLog.ForUser(ex), Txt.Get("LabelWindow.Preview")); }
    }
    private async void SavePdfButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ReadControlsIntoLayout();
            // Same range rules as printing but with one message for any invalid start or count; no
            // marketplace or missing-value checks run here.
            if (!int.TryParse(StartTextBox.Text, out var start) || !int.TryParse(CountTextBox.Text, out var count)
                || start < 1 || count < 1 || start > _items.Count || count > _items.Count - start + 1)
                throw new InvalidOperationException(Txt.Get("LabelWindow.InvalidPdfRange"));
            var selected = _items.Skip(start - 1).Take(count).ToList();
            EnsureImportedGtinMatches(selected);
            var layout = System.Text.Json.JsonSerializer.Deserialize<LabelLayoutSettings>(
                System.Text.Json.JsonSerializer.Serialize(_layout))!;
            var dialog = new SaveFileDialog
            {
                Filter = Txt.Get("Common.PdfFileFilter"),
                FileName = Txt.Get("LabelWindow.DefaultPdfFileName")
            };
            if (dialog.ShowDialog(this) != true) return;
            // Checked against the largest sequence number in the range, after the file is chosen
            // and before the export starts.
            LabelFitChecker.EnsureNumberFits(layout, selected.Max(item => item.SequenceNumber));
            // Disabled during the export to stop a second save; finally re-enables it on every
            // path, including a cancelled dialog.
            SavePdfButton.IsEnabled = false;
            // The callback updates the status line once per exported page with the page number out
            // of the range size.
            await LabelPdfExporter.SaveAsync(dialog.FileName, selected, layout,
                page => StatusText.Text = Txt.Format("LabelWindow.PdfPage", page, selected.Count));
            StatusText.Text = Txt.Format("LabelWindow.PdfSaved", selected.Count,
                layout.WidthMm, layout.HeightMm);
        }
        catch (Exception ex) { MessageBox.Show(this, AppErrorLog.ForUser(ex), Txt.Get("LabelWindow.PdfSaveFailed")); }
        finally { SavePdfButton.IsEnabled = true; }
    }

    private async void ReloadCatalogButton_Click(object sender, RoutedEventArgs e) => await EnrichFromCatalogAsync();

    private void EnsureImportedGtinMatches(IEnumerable<LabelCodeItem> items)
    {
        // A template tied to a 14-character source GTIN rejects the whole range if any item has
        // another GTIN.
        if (_layout.SourceGtin.Length == 14 && items.Any(item => item.Gtin != _layout.SourceGtin))
            throw new InvalidOperationException(Txt.Format("LabelWindow.TemplateGtinMismatch",
                _layout.Name, _layout.SourceGtin));
    }

    private void MarketplaceButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Each item becomes a row with its GTIN, name, product id (no-value text if absent)
            // and current barcode for the dialog.
            var dialog = new MarketplaceBarcodesWindow(_items.Select(i => new MarketplaceBarcodeRow
            {
                Gtin = i.Gtin, Name = i.ProductName,
                Id = i.Fields.GetValueOrDefault(LabelFields.ProductId, Txt.Get("Common.NoValue")),
                Barcode = i.MarketplaceBarcode
            })) { Owner = this };
            dialog.ShowDialog();
            var loaded = MarketplaceBarcodeStore.Load();
            // Reloaded from the store after the dialog, so edits made there reach the items. A
            // GTIN with no saved barcode is left without one.
            foreach (var item in _items) item.MarketplaceBarcode = loaded.GetValueOrDefault(item.Gtin, "");
            RefreshPreview();
        }
        catch (Exception ex) { MessageBox.Show(this, AppErrorLog.ForUser(ex), Txt.Get("LabelWindow.Marketplace")); }
    }
}
