/*
 * Verifies marking codes with the true API and files each one under a product row of an EDO
 * document. VerifyAndAddCodesAsync normalizes the incoming codes to document form and drops
 * duplicates. It checks the rest in one batch, then groups the valid codes by GTIN and name and
 * places them on rows. The rows may come from a PDF import, which is matched by GTIN or a name
 * score, or may be new. Codes that fit no PDF row go to a manual matching dialog. The same
 * shipment rules are applied when a single code is replaced from a row's code dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ChestnyZnakCli;

public partial class EdoDocumentWizardWindow : UserControl
{
    private async Task<bool> VerifyAndAddCodesAsync(IEnumerable<string> sourceCodes)
    {
        // Seeded with every code already in the document, in normalized form, so Add returning
        // false silently skips repeats, both against the document and within this input.
        var existingKis = new HashSet<string>(
            _products
                .SelectMany(static p => p.Codes)
                .Select(DocumentKi),
            StringComparer.Ordinal);
        var codes = new List<string>();
        var rejected = new List<string>();
        var inputIndex = 0;
        foreach (var code in sourceCodes)
        {
            // Counted before the blank check, so a rejection message numbers the code by its
            // position in the source, blank entries included.
            inputIndex++;
            if (string.IsNullOrWhiteSpace(code)) continue;
            try
            {
                var documentCode = DocumentKi(code);
                if (existingKis.Add(documentCode))
                {
                    codes.Add(documentCode);
                }
            }
            catch (InvalidDataException exception)
            {
                rejected.Add($"КИ №{inputIndex} отклонён форматно: {exception.Message}");
            }
        }

        // Only stops when nothing new and nothing rejected remain; if every code was rejected for
        // format, the method still goes on to report them.
        if (codes.Count == 0 && rejected.Count == 0)
        {
            StatusText.Text = "В документе не найдены новые коды маркировки";
            return false;
        }

        // Turns off the load, add and clear controls while the check runs; the finally block turns
        // them back on even if the request throws.
        SetProductControlsEnabled(false);
        try
        {
            StatusText.Text = $"Проверяю {codes.Count} кодов";
            // Progress<int> posts its callback to the context it was created on, so the status
            // text is updated on the UI thread.
            var progress = new Progress<int>(done =>
                StatusText.Text = $"Проверено кодов: {done} из {codes.Count} кодов");
            // The results are read by position below, so the loop relies on entries[i] belonging
            // to codes[i].
            var entries = await _client.GetCisInfoBatchAsync(
                codes, _productGroup, progress, requireIdentificationCode: true);

            var validCodes = new List<(string CodeKi, CisInfoDetail Detail)>();
            for (var index = 0; index < codes.Count; index++)
            {
                var code = codes[index];
                var entry = entries[index];
                // A non-null reason means the code cannot be shipped by this seller; it is
                // reported with the code instead of being added.
                var reason = ShipmentReasonFor(code, entry);
                if (reason != null)
                {
                    rejected.Add(code + ": " + reason);
                    continue;
                }
                validCodes.Add((code, entry.CisInfo!));
            }

            var hasPdfProducts = _products.Any(static p => p.ImportedFromPdf);
            var unmatchedCodes = new List<(string Code, string Gtin, string Name)>();
            // Groups by GTIN plus "|" plus product name. The GTIN falls back to the one parsed
            // from the code when the API leaves it blank, so one product seen with and without a
            // GTIN still lands in one group.
            foreach (var group in validCodes.GroupBy(
                         static item => (string.IsNullOrWhiteSpace(item.Detail.Gtin)
                             ? MarkingCodeStructure.Parse(item.CodeKi).Gtin
                             : item.Detail.Gtin) + "|" + item.Detail.ProductName,
                         StringComparer.Ordinal))
            {
                var first = group.First();
                var gtin = string.IsNullOrWhiteSpace(first.Detail.Gtin)
                    ? MarkingCodeStructure.Parse(first.CodeKi).Gtin
                    : first.Detail.Gtin;
                var name = string.IsNullOrWhiteSpace(first.Detail.ProductName)
                    ? "Товар без наименования (GTIN " + gtin
                    : first.Detail.ProductName;
                foreach (var item in group)
                {
                    // Looked up for each code rather than once per group, because the search only
                    // takes rows with RemainingCodeCapacity above zero, and that is checked again
                    // after every AddCode.
                    var row = FindImportedProductForCode(name, gtin);
                    // Once the document has PDF-imported rows, a code that fits none of them is
                    // not given a new row; it is held back for the manual matching dialog.
                    if (row == null && hasPdfProducts)
                    {
                        unmatchedCodes.Add((item.CodeKi, gtin, name));
                        continue;
                    }

                    // Without a PDF match, a manually built row with the same GTIN and exact name
                    // is reused; only if none exists is a new row created.
                    row ??= _products.FirstOrDefault(p => !p.ImportedFromPdf
                        && p.HasGtin(gtin)
                        && p.Name == name);
                    if (row == null)
                    {
                        row = new EdoProductRow { Gtin = gtin, Name = name };
                        // Subscribed so later edits on the row reach the window; the handler is
                        // removed again when the row is deleted in EditCodesAsync.
                        row.PropertyChanged += Product_PropertyChanged;
                        _products.Add(row);
                    }
                    row.AddGtin(gtin);
                    row.AddCode(item.CodeKi);
                }
            }

            if (unmatchedCodes.Count > 0)
            {
                // Each unmatched code becomes its own one-code group, so the user can assign every
                // code separately.
                var unmatched = unmatchedCodes
                    .Select(static item => new EdoUnmatchedCodeGroup(item.Gtin, item.Name, new[] { item.Code }))
                    .ToList();
                var availableRows = _products
                    .Where(static product => product.ImportedFromPdf && product.RemainingCodeCapacity > 0)
                    .ToList();
                var dialog = new EdoCodeMatchingWindow(
                    unmatched, availableRows, ProductMatchScore)
                {
                    Owner = Window.GetWindow(this)
                };
                // If the dialog is cancelled, no group counts as assigned, and every unmatched
                // code is dropped below.
                var accepted = dialog.ShowDialog() == true;
                foreach (var group in unmatched)
                {
                    if (accepted && group.SelectedRow != null)
                    {
                        group.SelectedRow.AddGtin(group.Gtin);
                        foreach (var code in group.Codes) group.SelectedRow.AddCode(code);
                        continue;
                    }
                    foreach (var code in group.Codes)
                    {
                        // Dropped codes are removed from validCodes so that the loaded count and
                        // the return value count only codes that were placed on a row.
                        validCodes.RemoveAll(item => item.CodeKi == code);
                    }
                }
            }

            ProductsGrid.Items.Refresh();
            UpdateCount();
            StatusText.Text = "Загружено кодов: "
                + validCodes.Count + ", видов товаров: " + _products.Count
                + ". Проблемных строк: " + rejected.Count + ".";
            if (rejected.Count > 0)
            {
                // The report lists at most 500 rejected lines; the rest are summed up in one
                // trailing line.
                var text = "Эти строки не были добавлены:\n" + string.Join("\n", rejected.Take(500));
                if (rejected.Count > 500) text += $"\n... и ещё {rejected.Count - 500}.";
                new GeneratedDocumentPreviewWindow("Строки, не добавленные из документа", text)
                {
                    Owner = Window.GetWindow(this)
                }.ShowDialog();
            }
            // True when at least one code was placed, including codes assigned in the matching
            // dialog.
            return validCodes.Count > 0;
        }
        finally
        {
            SetProductControlsEnabled(true);
        }
    }

    /// <summary>
    /// Walks backwards so that RemoveAt never shifts an index still to be visited. PDF-imported
    /// rows are kept with their codes cleared, and every other row is removed.
    /// </summary>
    public static void PrepareRowsForCodeReload(IList<EdoProductRow> products)
    {
        for (var index = products.Count - 1; index >= 0; index--)
        {
            if (products[index].ImportedFromPdf)
            {
                products[index].ClearCodes();
            }
            else
            {
                products.RemoveAt(index);
            }
        }
    }

    /// <summary>
    /// Tries three levels of match, first one wins. First, an open PDF row that already has this
    /// GTIN. Second, the open PDF row with the highest name score of at least 8, with ties going to
    /// the earlier row. Third, the only open row of a compatible kind. For example, kind plus color
    /// gives 3+5=8 and qualifies, but kind plus three shared words gives 6 and does not.
    /// </summary>
    private EdoProductRow? FindImportedProductForCode(string catalogName, string gtin)
    {
        var exactGtinRow = _products.FirstOrDefault(row =>
            row.ImportedFromPdf && row.RemainingCodeCapacity > 0 && row.HasGtin(gtin));
        if (exactGtinRow != null) return exactGtinRow;

        var scored = _products
            .Select((row, index) =>
                new { Row = row, Index = index, Score = ProductMatchScore(row.Name, catalogName) })
            .Where(candidate => candidate.Row.ImportedFromPdf
                && candidate.Row.RemainingCodeCapacity > 0
                && candidate.Score >= 8)
            .OrderByDescending(candidate => candidate.Score)
            .ThenBy(candidate => candidate.Index)
            .FirstOrDefault();
        return scored?.Row ?? SingleOpenRowOfSameKind(catalogName);
    }

    /// <summary>
    /// Takes open PDF rows whose kind equals the catalog kind, or where either kind is unknown, and
    /// whose score is above zero. It returns a row only when exactly one qualifies, so two possible
    /// rows give no match.
    /// </summary>
    private EdoProductRow? SingleOpenRowOfSameKind(string catalogName)
    {
        var kind = ProductKind(NormalizeProductWords(catalogName));
        var candidates = _products.Where(row =>
            row.ImportedFromPdf
            && row.RemainingCodeCapacity > 0
            && (kind == null
                || ProductKind(NormalizeProductWords(row.Name)) is var rowKind && (rowKind == null || rowKind == kind))
            && ProductMatchScore(row.Name, catalogName) > 0).ToList();
        return candidates.Count == 1 ? candidates[0] : null;
    }

    /// <summary>
    /// Any conflicting kind, model or color returns 0 at once. Otherwise the score adds 3 for the
    /// same kind, 6 for the same model and 5 for the same color, plus up to 3 for shared words. For
    /// example, "Коврик мод 012 бежевый" against "коврик ВАС-12 бежевый" gives 3+6+5, plus 2 for
    /// the shared words "коврик" and "бежевый", for 16.
    /// </summary>
    private static int ProductMatchScore(string documentName, string catalogName)
    {
        var left = NormalizeProductWords(documentName);
        var right = NormalizeProductWords(catalogName);
        if (left.Length == 0 || right.Length == 0) return 0;

        var leftKind = ProductKind(left);
        var rightKind = ProductKind(right);
        if (leftKind != null && rightKind != null && leftKind != rightKind) return 0;

        var score = leftKind != null && leftKind == rightKind ? 3 : 0;
        var leftModel = ShortDocumentModel(left);
        var rightModel = CatalogModel(right);
        if (leftModel != null && rightModel != null)
        {
            if (leftModel != rightModel) return 0;
            score += 6;
        }

        var leftColor = ProductColor(left);
        var rightColor = ProductColor(right);
        if (leftColor != null && rightColor != null)
        {
            if (leftColor != rightColor) return 0;
            score += 5;
        }

        var ignored = new HashSet<string>(StringComparer.Ordinal)
        {
            "ковры", "ковёр", "комплект", "унисекс", "мужские", "женские", "детские"
        };
        // Only words longer than two letters count. Each is tested as a substring of the whole
        // right string, not as a whole word, and the bonus is capped at 3.
        var commonWords = left.Split(' ')
            .Where(word => word.Length > 2 && !ignored.Contains(word))
            .Distinct(StringComparer.Ordinal)
            .Count(word => right.Contains(word, StringComparison.Ordinal));
        return score + Math.Min(3, commonWords);
    }

    /// <summary>
    /// Lowercases the text, folds ё to е and turns any run of characters other than Cyrillic
    /// letters, a-z and digits into one space. Hyphens and punctuation therefore split words, so
    /// "вас-12" becomes "вас 12".
    /// </summary>
    private static string NormalizeProductWords(string value)
    {
        value = value.ToLowerInvariant().Replace('ё', 'е');
        return System.Text.RegularExpressions.Regex.Replace(value, @"[^\p{IsCyrillic}a-z0-9]+", " ").Trim();
    }

    /// <summary>
    /// Returns the first kind in list order that appears as a whole word, or null when none does.
    /// </summary>
    private static string? ProductKind(string value)
    {
        string[] kinds = ["коврик", "дорожка", "ковер", "палас", "жалюзи", "штора", "раковина",
            "умывальник", "кресло-мешок", "плед", "зеркало", "тарелка"];
        return kinds.FirstOrDefault(kind =>
            System.Text.RegularExpressions.Regex.IsMatch(
                value, @"\b" + kind + @"\b"));
    }

    /// <summary>
    /// Reads the number after "мод" or "чм" in a document name, with leading zeros removed, so "мод
    /// 012" yields "12".
    /// </summary>
    private static string? ShortDocumentModel(string value)
    {
        var match = System.Text.RegularExpressions.Regex.Match(value, @"\b(?:мод|чм)\s*0*(\d{2,4})\b");
        return match.Success ? match.Groups["1"].Value.TrimStart('0') : null;
    }

    /// <summary>
    /// Catalog names carry the model after "вас", "ма" or "maz", with spaces or separators allowed
    /// between, and may have up to five digits. Zeros are removed the same way, so "вас 0012" and
    /// "мод 12" compare equal.
    /// </summary>
    private static string? CatalogModel(string value)
    {
        var match = System.Text.RegularExpressions.Regex.Match(
            value, @"\b(?:вас|ма|maz)\s*[-_ ]*0*(\d{2,5})\b");
        return match.Success ? match.Groups["1"].Value.TrimStart('0') : null;
    }

    /// <summary>
    /// Matches word stems as plain substrings and returns the first color in list order. A name
    /// that holds two colors therefore reports only the one listed first.
    /// </summary>
    private static string? ProductColor(string value)
    {
        foreach (var color in new[] {
            ("бежев", "бежевый"), ("корич", "коричневый"), ("сиренев", "сиреневый"),
            ("бирюзов", "бирюзовый"), ("фиолет", "фиолетовый"), ("графит", "графит"),
            ("серебр", "серебро"), ("серый", "серый"), ("черный", "черный"),
            ("синий", "синий"), ("зелен", "зеленый")
        })
        {
            if (value.Contains(color.Item1, StringComparison.Ordinal)) return color.Item2;
        }
        return null;
    }

    /// <summary>
    /// Sends each distinct code in the document to the status window; with no codes loaded, it
    /// shows a prompt instead.
    /// </summary>
    private void CheckDocumentCodesButton_Click(object sender, RoutedEventArgs e)
    {
        var codes = _products.SelectMany(static product => product.Codes).Distinct(StringComparer.Ordinal).ToList();
        if (codes.Count == 0)
        {
            MessageBox.Show(Window.GetWindow(this), "Сначала загрузите коды продукции.", "Проверка кодов");
            return;
        }

        new CodeStatusWindow(_client, _productGroup, codes) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    /// <summary>
    /// Brings a code into the document's form for the current product group. VerifyAndAddCodesAsync
    /// reports an InvalidDataException from it as a format rejection.
    /// </summary>
    private string DocumentKi(string code) => EdoIdentificationCode.Normalize(code, _productGroup);

    private string? ShipmentReasonFor(string ki, CisInfoEntry entry)
    {
        // When the API returns a code, it is converted back to document form and must equal the
        // code asked about, so that a result is never applied to a different code. An empty code
        // skips this check.
        var cis = entry.CisInfo?.Cis;
        if (!string.IsNullOrEmpty(cis)
            && !string.Equals(MarkingCodeStructure.ForTrueApi(cis, _productGroup), ki, StringComparison.Ordinal))
        {
            return "true API вернул код, который не соответствует КИ документа";
        }
        return ShipmentBlockReason(entry, SellerInnTextBox.Text.Trim());
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure is returned. In order: a missing entry, an
    /// error message, an error code, missing details, a status other than emitted, a withdrawal
    /// mark, an extension status other than Sold, a missing owner, and an owner INN that differs.
    /// Null means the code can be shipped.
    /// </summary>
    public static string? ShipmentBlockReason(CisInfoEntry? entry, string sellerInn)
    {
        if (entry == null) return "нет ответа true API по коду";
        if (!string.IsNullOrWhiteSpace(entry.ErrorMessage))
        {
            return "ошибка проверки: " + entry.ErrorMessage;
        }
        // ErrorCode is a JsonElement. Undefined, null, empty text and an empty array all count as
        // no error.
        var hasErrorCode = entry.ErrorCode.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null;
        if (hasErrorCode && entry.ErrorCode.ToString() is not "" and not "[]")
        {
            return "ошибка проверки: " + entry.ErrorCode;
        }
        var detail = entry.CisInfo;
        if (detail == null) return "true API не вернул информацию о КИ";
        if (!string.Equals(detail.Status, CisStatuses.Emitted, StringComparison.OrdinalIgnoreCase))
        {
            return "статус КИ: " + CisStatuses.ToRu(detail.Status ?? "-") + ", а не «эмитирован»";
        }
        if (detail.MarkWithdraw == true) return "КИ помечен к выводу из оборота";
        if (!string.IsNullOrWhiteSpace(detail.StatusEx)
            && !string.Equals(detail.StatusEx, "Sold", StringComparison.OrdinalIgnoreCase))
        {
            return "статус расширения «" + ApiDictionaries.Format(ApiDictionaries.StatusExtensions, detail.StatusEx) + "»";
        }
        if (string.IsNullOrWhiteSpace(detail.OwnerInn)) return "true API не указал владельца КИ";
        if (!InputValidation.InnsEqual(detail.OwnerInn, sellerInn))
        {
            return "владелец КИ ИНН " + detail.OwnerInn + ", а отправьте с ИНН " + sellerInn;
        }
        return null;
    }


    private void SetProductControlsEnabled(bool enabled)
    {
        LoadProductsButton.IsEnabled = enabled;
        AddProductsButton.IsEnabled = enabled;
        ClearProductsButton.IsEnabled = enabled;
        ProductsInputTextBox.IsEnabled = enabled;
    }

    private async void KizButton_Click(object sender, RoutedEventArgs e)
    {
        // Only reacts to a button whose DataContext is a product row. The row is selected first so
        // the grid shows which row is being edited.
        if (sender is not FrameworkElement { DataContext: EdoProductRow row }) return;
        ProductsGrid.SelectedItem = row;
        // The handler is async void, so this catch keeps failures from leaving the handler. These
        // are failures outside EditCodesAsync's own catch, such as a replacement code that fails
        // normalization.
        try
        {
            await EditCodesAsync(row);
        }
        catch (Exception exception)
        {
            StatusText.Text = "Не удалось изменить коды";
            MessageBox.Show(Window.GetWindow(this), FormatCodeCheckError(exception),
                "Проверка кода маркировки",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }


    private async Task EditCodesAsync(EdoProductRow row)
    {
        var dialog = new EdoProductCodesWindow(row.Name, row.Codes, CheckCodesForDisplayAsync)
        {
            Owner = Window.GetWindow(this)
        };
        // Nothing happens unless the dialog is confirmed and an existing code is selected.
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.SelectedOldCode)) return;

        if (dialog.Action == EdoCodeDialogAction.Delete)
        {
            row.RemoveCode(dialog.SelectedOldCode);
            // A row left with no codes is removed from the document and unsubscribed, matching the
            // subscription made when it was created.
            if (row.Codes.Count == 0)
            {
                row.PropertyChanged -= Product_PropertyChanged;
                _products.Remove(row);
            }
            ProductsGrid.Items.Refresh();
            UpdateCount();
            StatusText.Text = "Код удалён из документа";
            return;
        }

        if (dialog.Action != EdoCodeDialogAction.Replace || string.IsNullOrWhiteSpace(dialog.ReplacementCode)) return;
        // The replacement is trimmed of spaces, tabs and line breaks before normalization, so
        // pasted text compares like the stored codes.
        var replacement = DocumentKi(dialog.ReplacementCode.Trim(' ', '\t', '\r', '\n'));
        if (_products.SelectMany(static product => product.Codes).Select(DocumentKi)
            .Contains(replacement, StringComparer.Ordinal))
        {
            MessageBox.Show(Window.GetWindow(this),
                "Такой код уже есть в документе.",
                "Замена кода",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        SetProductControlsEnabled(false);
        try
        {
            StatusText.Text = "Проверяю новый КИ";
            // A one-element batch, so index 0 is the only result.
            var entry = (await _client.GetCisInfoBatchAsync([replacement], _productGroup, requireIdentificationCode: true))[0];
            var reason = ShipmentReasonFor(replacement, entry);
            if (reason != null)
            {
                throw new InvalidOperationException("Код не подходит для корректировки: " + reason + ".");
            }
            var detail = entry.CisInfo!;
            // Repeats the duplicate check after the network call, so a code that appeared in the
            // document while the request ran is still refused.
            if (_products.SelectMany(static product => product.Codes).Select(DocumentKi)
                .Contains(replacement, StringComparer.Ordinal))
            {
                throw new InvalidOperationException("Такой код уже есть в документе.");
            }
            var gtin = string.IsNullOrWhiteSpace(detail.Gtin)
                ? MarkingCodeStructure.Parse(replacement).Gtin
                : detail.Gtin;
            var name = string.IsNullOrWhiteSpace(detail.ProductName)
                ? "Товар без наименования (GTIN " + gtin
                : detail.ProductName;
            // A replacement must have the row's exact GTIN and name. A null parsed GTIN is
            // compared as an empty string.
            if (!string.Equals(row.Gtin, gtin ?? "", StringComparison.Ordinal)
                || !string.Equals(row.Name, name, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "Новый код относится к другому товару: " + name + " (GTIN " + detail.Gtin + "). Удалите старый код и добавьте новый отдельной позицией.");
            }
            row.ReplaceCode(dialog.SelectedOldCode, replacement);
            ProductsGrid.Items.Refresh();
            StatusText.Text = "Код заменён";
        }
        catch (Exception exception)
        {
            MessageBoxShowCodeError(exception, "Замена кода");
        }
        finally
        {
            SetProductControlsEnabled(true);
        }
    }

    private void MessageBoxShowCodeError(Exception exception, string title)
    {
        MessageBox.Show(Window.GetWindow(this), FormatCodeCheckError(exception),
            title, MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
