/*
 * Collects marking codes from the clipboard and prepares the utilisation report around them.
 * Pasted text is split into lines, an optional header row is skipped, and a code is pulled from
 * each line. New codes are merged into `_codeRows` without duplicates, or they replace the list
 * when `_reportId` is set. Before a report is sent, the codes are split into batches by expiration
 * date and checked against the expiration rules, using product cards from the catalogue client
 * when a rule needs one. The remaining handlers enable or disable the form's fields to match the
 * selected profile and keep the expiration preview up to date.
 */
using System;
using System.Collections;
using System.IO.Compression;
using ClosedXML.Excel;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;

namespace ChestnyZnakCli;

public partial class SuzUtilisationWindow : Window
{
    /// <summary>
    /// Handles Delete and the list-paste gesture for the grid. `e.Handled` is set before the first
    /// await, because after that point the key event has already finished routing.
    /// </summary>
    private async void CodesGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Delete deletes the selected rows only when focus is outside a text box, so a text editor
        // in a cell still gets its own Delete.
        if (e.Key == Key.Delete && Keyboard.FocusedElement is not TextBoxBase)
        {
            e.Handled = true;
            DeleteSelectedCodesButton_Click(sender, e);
            return;
        }

        if (!ClipboardCodes.IsListPaste(e))
            return;

        // Marking the event handled stops the grid's own paste handling from also running.
        e.Handled = true;
        await PasteCodesFromClipboard();
    }

    private async void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!ClipboardCodes.IsListPaste(e))
            return;

        e.Handled = true;
        await PasteCodesFromClipboard();
    }

    private async void PasteCodesButton_Click(object sender, RoutedEventArgs e)
        => await PasteCodesFromClipboard();

    /// <summary>
    /// Returns early while `_busy` is set. Any exception from reading the clipboard is shown in the
    /// status line instead of being thrown out of the async handler.
    /// </summary>
    private async Task PasteCodesFromClipboard()
    {
        if (_busy)
            return;

        try
        {
            if (!Clipboard.ContainsText())
            {
                MessageBox.Show(DialogOwner, "В буфере обмена нет строк кодов маркировки.",
                    "Вставка из буфера", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            await AddPastedTextAsync(ClipboardCodes.GetText());
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Не удалось прочитать буфер обмена: {ex.Message}";
        }
    }

    /// <summary>
    /// The parsing runs on a thread-pool task. Only the list update and the status changes run back
    /// on the UI thread, and `SetBusy(false)` in `finally` clears the busy state even when the
    /// parse throws.
    /// </summary>
    private async Task AddPastedTextAsync(string text)
    {
        if (_busy)
            return;

        SetBusy(true, "Добавляю коды из буфера…");
        try
        {
            // When a report id exists, the check starts from an empty set and the old rows are
            // cleared below, so the paste replaces the list. Otherwise the existing codes seed the
            // set and only new codes are appended. Either way, a code repeated inside the pasted
            // text is added once.
            var known = _reportId.Length > 0
                ? new HashSet<string>(StringComparer.Ordinal)
                : ReadCodes().ToHashSet(StringComparer.Ordinal);
            var added = await Task.Run(() =>
            {
                var rows = new List<UtilisationCodeRow>();
                foreach (var code in ReadPastedCodes(text))
                {
                    if (known.Add(code))
                        rows.Add(new UtilisationCodeRow { Code = code });
                }
                return rows;
            });

            if (added.Count > 0)
            {
                // The list is cleared only when something was added. A paste with no valid codes
                // leaves the current rows in place.
                if (_reportId.Length > 0)
                    _codeRows.Clear();
                _codeRows.AddRange(added);
            }
            StatusText.Text = $"Добавлено кодов: {added.Count}. Проверьте список и сформируйте отчёт.";
            LoadedFileNameText.Text = "Вручную / из буфера обмена";
            // A changed list marks earlier applied settings as stale.
            _allCodesApplied = false;
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Returns codes lazily in line order. A line that yields no code is skipped silently and does
    /// not stop the scan.
    /// </summary>
    private static IEnumerable<string> ReadPastedCodes(string text)
    {
        var lines = MarkingCodeCsv.SplitLines(text);
        if (lines.Length == 0)
            yield break;

        // The scan keeps the first line that holds no code and whose cells mention a code-like
        // header word. Everything up to and including that line is skipped. With no header,
        // headerIndex stays -1 and reading starts at line 0.
        var headerIndex = -1;
        for (var line = 0; line < lines.Length; line++)
        {
            var cells = UnquoteCell(lines[line]).Split(['\t', ';', ',']);
            if (headerIndex < 0 && ExtractMarkingCode(lines[line]) == null && cells.Select(cell => UnquoteCell(cell).ToLowerInvariant()).Any(cell => cell.Contains("код") || cell.Contains("cis") || cell.Contains("марк") || cell.Contains("datamatrix") || cell.Contains("data matrix")))
                headerIndex = line;
        }

        for (var line = headerIndex + 1; line < lines.Length; line++)
        {
            var code = ExtractMarkingCode(lines[line]);
            if (code != null)
                yield return code;
        }
    }

    /// <summary>
    /// Trims a BOM and whitespace, then removes one pair of surrounding quotes and turns doubled
    /// quotes into single ones. For example, the quoted cell `"a""b"` becomes `a"b`. A lone `"` is
    /// shorter than two characters and is returned unchanged.
    /// </summary>
    private static string UnquoteCell(string value)
    {
        value = value.Trim('\uFEFF', ' ', '\t', '\r', '\n');
        if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
            return value[1..^1].Replace("\"\"", "\"");

        return value;
    }

    /// <summary>
    /// The comparison is case-sensitive and expects the leading dot, so `.PDF` or `pdf` returns
    /// false.
    /// </summary>
    private static bool IsImageOrPdf(string extension)
        => extension is ".pdf" or ".jpg" or ".jpeg" or ".png" or ".bmp" or ".gif" or ".tif" or ".tiff";

    /// <summary>
    /// First tries the whole unquoted line as a code. If that fails, it looks for a code after the
    /// first tab, then after the first semicolon, then after the first comma, and stops at the
    /// first one that passes. For example, `5;0104600000000000215abc` gives
    /// `0104600000000000215abc`. Returns null when nothing passes.
    /// </summary>
    private static string? ExtractMarkingCode(string value)
    {
        var code = UnquoteCell(value);
        if (!LooksLikeFullMarkingCode(code))
        {
            foreach (var separator in new[] { '\t', ';', ',' })
            {
                var index = code.IndexOf(separator);
                if (index < 0 || index + 1 >= code.Length)
                    continue;

                // Takes everything after the separator, not only the next cell, and trims spaces,
                // tabs and quotes from both ends.
                var candidate = code[(index + 1)..].Trim([' ', '\t', '"']);
                if (!LooksLikeFullMarkingCode(candidate))
                    continue;

                code = candidate;
                break;
            }
        }

        return LooksLikeFullMarkingCode(code) ? code : null;
    }

    /// <summary>
    /// Requires `01`, then 14 ASCII digits, then `21` at positions 16–17, with a total length of 21
    /// to 500 and no tab. The fixed prefix takes 18 characters, so the serial part after `21` must
    /// be at least 3 characters long.
    /// </summary>
    private static bool LooksLikeFullMarkingCode(string value)
        => value.Length is >= 21 and <= 500
           && !value.Contains('\t')
           && value.StartsWith("01", StringComparison.Ordinal)
           && value.Length >= 18
           && value.AsSpan(2, 14).ToString().All(char.IsAsciiDigit)
           && value.Substring(16, 2) == "21";

    /// <summary>
    /// Several calls before the callback runs collapse into one Background-priority pass over the
    /// grid.
    /// </summary>
    private void ScheduleRowsRefresh()
    {
        if (_rowsRefreshScheduled)
            return;

        // The flag is cleared at the start of the callback, so a request made during the pass
        // schedules another one.
        _rowsRefreshScheduled = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            // Numbers rows from 1 in the grid's current item order, which follows any sorting
            // applied to the view.
            _rowsRefreshScheduled = false;
            var number = 0;
            foreach (var item in CodesGrid.Items)
            {
                if (item is UtilisationCodeRow row)
                    row.Number = ++number;
            }

            // `Items.Refresh` redraws the rows so the new numbers are shown.
            CodesGrid.Items.Refresh();
            UpdateStatusSummary();
            UpdateCodeCount();
        });
    }

    /// <summary>
    /// Shows the empty-state panel or the grid, never both, depending on whether `_codeRows` holds
    /// any rows.
    /// </summary>
    private void UpdateCodeCount()
    {
        var count = _codeRows.Count;
        // The null checks let this run before those named elements have been assigned.
        if (CodesHintText != null)
            CodesHintText.Text = $"Кодов в списке: {count}";
        if (CodesEmptyState != null)
            CodesEmptyState.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (CodesGrid != null)
            CodesGrid.Visibility = count == 0 ? Visibility.Collapsed : Visibility.Visible;
        UpdateIntroductionButton();
        UpdateActionState();
    }

    /// <summary>
    /// Delete stays disabled while busy or when nothing is selected.
    /// </summary>
    private void CodesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DeleteSelectedCodesButton != null)
            DeleteSelectedCodesButton.IsEnabled = !_busy && CodesGrid.SelectedItems.Count > 0;
    }

    /// <summary>
    /// Splits the codes into report batches of at most `MaxCodesPerReport` codes, each paired with
    /// an expiration date. Throws `InvalidOperationException` when required data is missing, and
    /// `OperationCanceledException` when the user declines.
    /// </summary>
    private async Task<List<(DateTime? Expiration, List<string> Codes)>> GroupCodesByExpirationAsync(List<string> codes)
    {
        // Without an expiration date, or without the "model" unit, the codes are chunked in order
        // with a null date. N codes give ceil(N / MaxCodesPerReport) chunks, and the last chunk
        // holds the remainder.
        if (_profile == null || !_profile.AllowsExpirationDate)
            return codes.Chunk(MaxCodesPerReport).Select(chunk => ((DateTime?)null, chunk.ToList())).ToList();

        if (ShelfLifeUnitCombo.SelectedItem is not ShelfLifeUnitItem { Code: "model" })
            return codes.Chunk(MaxCodesPerReport).Select(chunk => ((DateTime?)null, chunk.ToList())).ToList();

        if (_catalogClient == null)
            throw new InvalidOperationException("Расчёт модели срока годности по данным маркировки доступен для профилей, в которых веб-клиент НКМ уже используется для карточек товаров.");

        var production = ProductionDatePicker.SelectedDate
            ?? throw new InvalidOperationException("Для расчёта модели срока годности нужно указать дату изготовления.");
        // Shelf life is looked up once per GTIN of the codes. A GTIN missing from `shelf` is
        // listed as not received in the confirmation text.
        var shelf = await ShelfLife.LoadKnownAsync(_catalogClient, codes.Select(code => MarkingCodeStructure.Parse(code).Gtin));
        var groups = codes.GroupBy(code => MarkingCodeStructure.Parse(code).Gtin)
            .Select(group =>
            {
                if (!shelf.TryGetValue(group.Key, out var shelfLife))
                    return $"GTIN {group.Key}: срок годности по НКМ не получен — {group.Count()} шт.";
                var (quantity, unit) = shelfLife;
                var expiration = ShelfLife.Add(production.Date, quantity, unit);
                return $"GTIN {group.Key}: {ShelfLife.Format(quantity, unit)} ⇒ {expiration:dd.MM.yyyy} — {group.Count()} шт.";
            })
            .ToList();
        // The warning is raised if any loaded shelf life puts expiration more than 10 years after
        // the production date, even when that GTIN is only one of many.
        var overLimit = shelf.Values.Any(value => ShelfLife.Add(production.Date, value.Item1, value.Item2) > production.Date.AddYears(10));
        var overLimitText = overLimit ? Environment.NewLine + Environment.NewLine + "Для указанной модели срока годности результат больше 10 лет после даты изготовления: в таком случае код УПД не сработает, выберите интервал в днях вручную." : "";
        var result = MessageBox.Show(DialogOwner,
            $"В отчёт войдут коды:{Environment.NewLine}{string.Join(Environment.NewLine, groups.Take(15))}{(groups.Count > 15 ? $"{Environment.NewLine}...и ещё {groups.Count - 15}" : "")}{overLimitText}{Environment.NewLine}{Environment.NewLine}Продолжить?",
            "Отчёт в ГИС МТ", MessageBoxButton.YesNo, overLimit ? MessageBoxImage.Warning : MessageBoxImage.Question);
        // The summary shows at most 15 GTIN lines, followed by a count of the rest. Any answer
        // other than Yes aborts through the exception.
        if (result != MessageBoxResult.Yes)
            throw new OperationCanceledException();

        // The final split by GTIN shelf life and batch size is delegated, using the same
        // production date that was shown in the dialog.
        return ShelfLife.GroupCodesByExpiration(codes, code => MarkingCodeStructure.Parse(code).Gtin, shelf, production.Date, MaxCodesPerReport);
    }

    /// <summary>
    /// Collects the current control values into the profile's attribute set and throws if no
    /// profile is chosen. With `omitConstructionDates`, the expiration date is passed as null and
    /// the flag is also forwarded to `Build`.
    /// </summary>
    private Dictionary<string, object> BuildAttributes(
        bool omitConstructionDates = false,
        bool optionalRadioDate = false)
    {
        var profile = _profile ?? throw new InvalidOperationException("Профиль отчёта выбирается после загрузки кодов.");
        return SuzUtilisationProfiles.Build(profile, new SuzUtilisationProfiles.Inputs(
            ProductionDatePicker.SelectedDate,
            profile.AllowsExpirationDate && !omitConstructionDates ? CalculateExpirationDate(true) : null,
            _organisationInn,
            KppTextBox.Text,
            FiasTextBox.Text,
            SeriesTextBox.Text,
            BatchTextBox.Text,
            AlcoholVolumeTextBox.Text,
            DocumentSourceTextBox.Text,
            DocumentNumberTextBox.Text,
            DocumentDatePicker.SelectedDate), omitConstructionDates, optionalRadioDate);
    }

    /// <summary>
    /// Returns the codes that must be reported without date attributes. The set is empty unless the
    /// product group is "construction".
    /// </summary>
    private async Task<HashSet<string>> ConstructionCodesWithoutDatesAsync(List<string> codes)
    {
        var omitted = new HashSet<string>(StringComparer.Ordinal);
        if (_productGroup != "construction")
            return omitted;

        var byGtin = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var code in codes)
        {
            _reportCodeInfo.TryGetValue(CodeKey(code), out var info);
            var gtin = MarkingCodeStructure.Parse(code).Gtin;
            // `GeneralPackageType` is preferred over `PackageType` here. BLOCK codes are omitted
            // at once, BOX codes wait for the card check, and any other or missing type stops the
            // report.
            switch (info?.GeneralPackageType ?? info?.PackageType)
            {
                case "BLOCK":
                    omitted.Add(code);
                    break;
                case "BOX":
                    if (!byGtin.TryGetValue(gtin, out var packageCodes))
                        byGtin[gtin] = packageCodes = [];
                    packageCodes.Add(code);
                    break;
                default:
                    throw new InvalidOperationException($"Для GTIN {gtin}: ЧЗ не сообщил тип упаковки. Для строительного отчёта он обязателен.");
            }
        }

        if (byGtin.Count == 0)
            return omitted;
        if (_catalogClient == null)
            throw new InvalidOperationException("Для проверки условных копеечников нужен доступ к карточкам НКМ.");

        // One catalogue request covers all BOX GTINs.
        var cards = await _catalogClient.GetProductInfoAsync([.. byGtin.Keys], cancellationToken: CancellationToken.None);
        foreach (var (gtin, packageCodes) in byGtin)
        {
            // A card is matched through its SAINT identification, left-padded with zeros to 14
            // digits to compare with the GTIN. With no matching card, `card` is null and the
            // decision is left to `Required`.
            var card = cards.FirstOrDefault(card => card.IdentifiedBy?.Any(identification =>
                identification.Type == "SAINT" && identification.Value?.PadLeft(14, '0') == gtin) == true);
            // `Required` answers true, false or null. Null is an error, and false drops the dates
            // for every BOX code of that GTIN.
            var needsExpiration = SuzExpirationRules.Required(_profile, "BOX", card)
                ?? throw new InvalidOperationException($"Для GTIN {gtin}: ЧЗ и НКМ не дали определённый ответ по сроку годности для короба.");
            if (!needsExpiration)
                omitted.UnionWith(packageCodes);
        }

        return omitted;
    }

    /// <summary>
    /// Runs the expiration rules for each batch before sending and throws on the first failure.
    /// Nothing is checked when there are no batches or the profile has no expiration date.
    /// </summary>
    private async Task ValidateAllExpirationGroupsAsync(
        List<(DateTime? Expiration, List<string> Codes)> groups)
    {
        if (groups.Count == 0 || _profile == null || !_profile.AllowsExpirationDate)
            return;

        // In model mode each batch carries its own date. Otherwise one manual date is computed
        // once and used for all batches.
        var fromCatalog = ShelfLifeUnitCombo.SelectedItem is ShelfLifeUnitItem { Code: "model" };
        var manual = fromCatalog ? null : CalculateExpirationDate(true);
        // Cards are needed only for codes whose batch has no date and whose rule, checked without
        // a card, is not definitely false. `PackageType` is preferred over `GeneralPackageType`
        // here.
        var catalogGtins = groups
            .Where(group => (fromCatalog ? group.Expiration : manual) == null)
            .SelectMany(group => group.Codes)
            .Where(code =>
            {
                _reportCodeInfo.TryGetValue(CodeKey(code), out var info);
                return SuzExpirationRules.Required(_profile, info?.PackageType ?? info?.GeneralPackageType, null) is not false;
            })
            .Select(code => MarkingCodeStructure.Parse(code).Gtin)
            .Distinct(StringComparer.Ordinal)
            .ToList();

        var cards = new Dictionary<string, ProductCardInfo>(StringComparer.Ordinal);
        // Cards are keyed by GTIN padded to 14 digits, so they match the GTINs parsed from the
        // codes.
        if (catalogGtins.Count > 0 && SuzExpirationRules.NeedsCard(_productGroup))
        {
            if (_catalogClient == null)
                throw new InvalidOperationException("Для проверки условных копеечников нужен доступ к карточкам НКМ.");
            foreach (var card in await _catalogClient.GetProductInfoAsync(catalogGtins, cancellationToken: CancellationToken.None))
            {
                if (!string.IsNullOrWhiteSpace(card.Gtin))
                    cards[card.Gtin.PadLeft(14, '0')] = card;
            }
        }

        foreach (var group in groups)
        {
            SuzExpirationRules.Validate(
                _profile,
                fromCatalog ? group.Expiration : manual,
                ProductionDatePicker.SelectedDate,
                group.Codes.Select(code =>
                {
                    var gtin = MarkingCodeStructure.Parse(code).Gtin;
                    _reportCodeInfo.TryGetValue(CodeKey(code), out var info);
                    return (gtin, info?.PackageType ?? info?.GeneralPackageType, cards.GetValueOrDefault(gtin));
                }));
            // The attribute build is run once per batch with that batch's date set, and its result
            // is discarded. `_catalogExpiration` keeps the last batch's value after the loop.
            _catalogExpiration = group.Expiration;
            BuildAttributes();
        }
    }

    /// <summary>
    /// Does nothing without a profile. Each field is enabled only if the profile accepts it.
    /// </summary>
    private void ApplyProfileToControls()
    {
        if (_profile == null)
            return;
        ProductionDatePicker.IsEnabled = _profile.AllowsProductionDate;
        ShelfLifeUnitCombo.IsEnabled = _profile.AllowsExpirationDate;
        ShelfLifeQuantityTextBox.IsEnabled = _profile.AllowsExpirationDate;
        KppTextBox.IsEnabled = _profile.Allows("kpp");
        FiasTextBox.IsEnabled = _profile.Allows("fias");
        SeriesTextBox.IsEnabled = _profile.Allows("series");
        BatchTextBox.IsEnabled = _profile.Allows("batch");
        // Alcohol volume is hidden, not just disabled, when the profile lacks it.
        AlcoholVolumeLabel.Visibility = AlcoholVolumeTextBox.Visibility = _profile.Allows("alcoholVolume") ? Visibility.Visible : Visibility.Collapsed;
        AlcoholVolumeTextBox.IsEnabled = _profile.Allows("alcoholVolume");
        DocumentSourceTextBox.IsEnabled = _profile.Allows("documentOrigin");
        DocumentNumberTextBox.IsEnabled = _profile.Allows("documentNumber");
        DocumentDatePicker.IsEnabled = _profile.Allows("documentDate");
    }

    private void ShelfLife_Changed(object sender, SelectionChangedEventArgs e)
        => UpdateExpirationDate();

    private void ShelfLifeQuantityTextBox_TextChanged(object sender, TextChangedEventArgs e)
        => UpdateExpirationDate();

    /// <summary>
    /// The null checks cover change events that fire before the controls are created. With no
    /// profile yet, the full shelf-life input is shown.
    /// </summary>
    private void UpdateExpirationDate()
    {
        if (ExpirationDateText == null || ShelfLifeQuantityTextBox == null)
            return;
        // A profile without an expiration date hides the quantity field, and the preview text
        // depends only on the product group.
        if (_profile != null && !_profile.AllowsExpirationDate)
        {
            ShelfLifeQuantityTextBox.IsEnabled = false;
            ShelfLifeQuantityLabel.Visibility = ShelfLifeQuantityTextBox.Visibility = Visibility.Collapsed;
            ExpirationDateText.Text = _productGroup == "saleitems" ? "Не планируется" : "Определит ГИС МТ";
            return;
        }
        var shelfLifeItem = ShelfLifeUnitCombo?.SelectedItem as ShelfLifeUnitItem;
        // The "auto" and "model" units take no quantity, so the field is disabled and hidden.
        ShelfLifeQuantityTextBox.IsEnabled = shelfLifeItem?.Code is not ("auto" or "model");
        var compact = shelfLifeItem?.Code is "auto" or "model";
        ShelfLifeQuantityLabel.Visibility = ShelfLifeQuantityTextBox.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        try
        {
            // Any exception from the calculation is shown as a prompt to check the parameters
            // instead of being thrown.
            var date = CalculateExpirationDate();
            ExpirationDateText.Text = shelfLifeItem?.Code == "auto" ? "Определит ГИС МТ" : shelfLifeItem?.Code == "model" ? "По НКМ для GTIN группы" : date.HasValue ? date.Value.ToString("dd.MM.yyyy") : "Не рассчитана";
        }
        catch { ExpirationDateText.Text = "Проверьте параметры"; }
    }
}
