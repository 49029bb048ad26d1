/*
 * Checks a pasted list of marking codes against a batched status lookup, sorts each code into
 * report-ready, already applied or error, writes the verdict onto the matching grid row, and
 * returns a summary. After each check it detects which codes belong to set GTINs through catalogue
 * lookups, and the set button uses that result to open the set-forming workflow. A successful
 * lookup is cached in _checkedCodes, _checkedEntries and _checkedSummary so a confirming call can
 * reuse it. Set detection shares _setCodesByGtin, _setDetectionRevision and _setDetectionSignature
 * with _setCheckedAt, and the revision counter lets late catalogue replies be discarded.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Threading;
using ClosedXML.Excel;

namespace ChestnyZnakCli;

public partial class SuzUtilisationWindow // Utilisation/report dialog.
{
    /// <summary>
    /// With confirmNominals set and an unchanged code list, the cached lookup is reused instead of
    /// calling the service again. The cache is stored only by a non-confirming check that produced
    /// no errors.
    /// </summary>
    private async Task<CodeCheckSummary> CheckCodesAsync(bool confirmNominals = false)
    {
        // Quantity rules from a previous check are cleared first so they do not carry over into
        // this result.
        BulkQuantityButton.Visibility = Visibility.Collapsed;
        foreach (var row in _codeRows)
        {
            row.QuantityRule = null;
        }
        if (_trueApiClient == null)
        {
            throw new InvalidOperationException("Для проверки кодов выберите пул разрешительных документов.");
        }
        var codes = ReadCodes();
        if (codes.Count == 0)
        {
            throw new InvalidOperationException("Для проверки кодов добавьте хотя бы один код маркировки.");
        }
        // Only full marking codes are looked up.
        var fullCodes = codes.Where(LooksLikeFullMarkingCode).ToList();
        // CodeKey with ordinal Distinct sends each key once, so two identical pasted lines cost
        // one lookup but are still classified twice below.
        var lookupCodes = fullCodes.Select(CodeKey).Distinct(StringComparer.Ordinal).ToList();
        var completed = 0;
        // Reuse the previous lookup when confirming nominals for the same codes.
        List<CisInfoEntry> entries;
        // SequenceEqual is order-sensitive, so merely reordering the codes forces a fresh lookup.
        if (confirmNominals && _checkedCodes != null && _checkedEntries != null && _checkedCodes.SequenceEqual(codes))
        {
            entries = _checkedEntries;
        }
        else
        {
            // A fresh lookup drops the cache before the request, so a failing request cannot leave
            // old results tied to the new list.
            _checkedSummary = null;
            _checkedCodes = null;
            _checkedEntries = null;
            _checkedAt = Environment.TickCount64;
            ReportBatchProgress(0);
            // completed is advanced inside the batch callback, so progress counts codes returned
            // so far. An empty lookup list skips the call entirely.
            entries = lookupCodes.Count == 0 ? [] : await _trueApiClient.GetCisInfoBatchAsync(lookupCodes, _productGroup, onBatch: batch =>
            {
                completed += batch.Count;
                ReportBatchProgress(completed);
            }, chestnyZnakRequests: true);
        }
        // Several entries can share one code key; keep the first.
        var cisInfos = entries.Where(entry => entry.CisInfo != null)
            .GroupBy(entry => CodeKey(entry.CisInfo!.RequestedCis ?? entry.CisInfo.Cis ?? string.Empty), StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        // _reportCodeInfo is rebuilt from scratch so codes removed since the last check drop out.
        // Entries are keyed by RequestedCis before Cis, so they match the code as it was sent.
        _reportCodeInfo.Clear();
        foreach (var item in cisInfos)
        {
            _reportCodeInfo[item.Key] = item.Value.CisInfo!;
        }
        // Blank rows are ignored, and for duplicate codes only the first row receives status text.
        var rowsByCode = _codeRows.Where(row => !string.IsNullOrWhiteSpace(row.Code)).GroupBy(row => CodeKey(row.Code), StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        var forReport = new List<string>();
        // Only codes sent in reports whose status IsFinalStatus accepts count as already reported;
        // a report id missing from _sentCodeKeys contributes nothing.
        var reported = _reports.Where(report => IsFinalStatus(report.ReportStatus))
            .SelectMany(report => _sentCodeKeys.GetValueOrDefault(report.ReportId) ?? [])
            .ToHashSet(StringComparer.Ordinal);
        var applied = new List<CisInfoDetail>();
        var errors = new List<string>();
        // Codes are walked in input order, duplicates included. Each code adds at most one error
        // string prefixed by ShortCode and ": ", the separator BuildCodeErrorMessage later splits
        // on.
        foreach (var code in codes)
        {
            rowsByCode.TryGetValue(CodeKey(code), out var row);
            if (!LooksLikeFullMarkingCode(code))
            {
                // A tab means a whole CSV line was pasted rather than a bare code.
                var reason = code.Contains('\t') ? "Неверный формат кода/CSV-строки" : "Код не найден в базе маркировки";
                if (row != null) { row.StatusRu = "НЕ НАЙДЕН"; row.CheckResult = reason; }
                errors.Add(ShortCode(code) + ": " + reason);
                continue;
            }
            cisInfos.TryGetValue(CodeKey(code), out var entry);
            var cisInfo = entry?.CisInfo;
            if (cisInfo == null)
            {
                // No entry at all and an entry carrying only an error are both reported here, with
                // the service message preferred when present.
                var error = entry?.ErrorMessage ?? "Token.CIS не вернул данные по коду.";
                if (row != null) { row.StatusRu = "ОШИБКА"; row.CheckResult = error; }
                errors.Add(ShortCode(code) + ": " + error);
                continue;
            }
            // The status is uppercased for the comparisons below; an empty status is shown as
            // unknown.
            var status = cisInfo.Status?.ToUpperInvariant() ?? string.Empty;
            if (row != null) { row.StatusRu = CisStatuses.ToRu(status.Length == 0 ? "Неизвестно" : status); }
            if (row != null) { row.ProductName = cisInfo.ProductName ?? cisInfo.Brand ?? string.Empty; }
            string? codeError = null;
            // The else-if chain sets priority and only the first matching check is reported. A
            // code from another product group whose owner INN also differs gets only the group
            // message.
            if (!string.IsNullOrWhiteSpace(cisInfo.ProductGroup) && !string.Equals(cisInfo.ProductGroup, _productGroup, StringComparison.OrdinalIgnoreCase))
            {
                codeError = "Эмиссия относится к группе " + ProductGroups.ToRu(cisInfo.ProductGroup.ToLowerInvariant()) + ", а не к выбранной " + ProductGroups.ToRu(_productGroup) + ".";
            }
            else if (!string.IsNullOrWhiteSpace(entry!.ErrorMessage))
            {
                // Keep the raw Token.CIS reason visible to the user/operator.
                codeError = entry.ErrorMessage!.Trim();
            }
            else if (_productGroup is Pg.BottledWater or Pg.Chemistry or Pg.Carton
                && (string.IsNullOrWhiteSpace(cisInfo.ProductGroup) || string.IsNullOrWhiteSpace(cisInfo.OwnerInn)))
            {
                // These groups must report an explicit product group and owner INN in Token.CIS output.
                codeError = "В проверке кодов Token.CIS не вернул товарную группу и ИНН владельца эмиссии.";
            }
            else if (!string.IsNullOrWhiteSpace(cisInfo.OwnerInn) && !InputValidation.InnsEqual(cisInfo.OwnerInn, _organisationInn))
            {
                // The owner INN check is skipped when the lookup returned no INN, except for the
                // three groups checked just above.
                codeError = "ИНН владельца " + cisInfo.OwnerInn + ".";
            }
            else if (cisInfo.MarkWithdraw == true)
            {
                codeError = "Код у владельца выведен из оборота и недоступен для разрешительного документа.";
            }
            else if (!string.IsNullOrWhiteSpace(cisInfo.StatusEx) && !cisInfo.StatusEx.Equals("None", StringComparison.OrdinalIgnoreCase) && !cisInfo.StatusEx.Equals("_none", StringComparison.OrdinalIgnoreCase))
            {
                // StatusEx values "None" and "_none", in any case, mean no extra status and pass
                // through.
                codeError = "Код недоступен для разрешительного документа: " + cisInfo.StatusEx;
            }
            else if (status == "APPLIED")
            {
                // APPLIED codes are collected as applied without an error and are not added to
                // forReport.
                applied.Add(cisInfo);
                if (row != null) { row.CheckResult = "Код уже нанесён; отчёт СУЗ будет отправлен повторно."; }
            }
            else if (status is "INTRODUCED" or "RETIRED")
            {
                // INTRODUCED and RETIRED are the only statuses that can reach forReport. They are
                // rejected when already sent in a final report, or, for production_order profiles,
                // when IndustryCodeError returns a message.
                if (reported.Contains(CodeKey(code))) { codeError = "Код уже указан в одном из последних ста отчётов СУЗ."; }
                else if (_profile?.UtilisationType == "production_order") { codeError = SuzUtilisationProfiles.IndustryCodeError(_productGroup, code); }
                if (codeError == null)
                {
                    forReport.Add(code);
                    if (row != null) { row.CheckResult = "Отчёт СУЗ будет отправлен"; }
                }
            }
            else if (status == "EMITTED")
            {
                codeError = "Код не введён в оборот у владельца: для отчёта СУЗБГ/ЗАК он должен быть в статусе «Выбыл» или «В обороте».";
            }
            else
            {
                codeError = "Статус кода " + CisStatuses.ToRu(status.Length == 0 ? "Неизвестно" : status);
            }
            if (codeError != null)
            {
                if (row != null) { row.CheckResult = codeError; }
                errors.Add(ShortCode(code) + ": " + codeError);
            }
        }
        // Measures apply only to production orders in supported groups with at least one
        // report-ready code. The errors list is passed in, so errors added there count in the
        // summary.
        if (_utilisationType == "production_order" && SuzPackageMeasure.Supports(_productGroup) && forReport.Count > 0)
        {
            await ApplyMeasuresAsync(forReport, rowsByCode, errors, confirmNominals);
        }
        // True only when there are no errors and every code is applied: three APPLIED codes give
        // true, while two applied and one error give false.
        _allCodesApplied = errors.Count == 0 && applied.Count == codes.Count;
        // Set detection runs even when errors exist, and receives the lookup entries so the
        // release method can be taken from them.
        await DetectSetCodesAsync(codes, entries);
        CodesGrid.Items.Refresh();
        UpdateStatusSummary();
        UpdateIntroductionButton();
        var summary = new CodeCheckSummary(codes.Count, forReport, applied, errors);
        // Caching only on an error-free normal check keeps a later confirming call from reusing a
        // failed result.
        if (!confirmNominals && errors.Count == 0) { _checkedCodes = codes; _checkedEntries = entries; _checkedSummary = summary; }
        return summary;
    }
    /// <summary>
    /// Returns early without a catalogue client or when the product group cannot form sets.
    /// Otherwise it fills _setCodesByGtin with the codes of every GTIN the catalogue reports as a
    /// set with set GTINs, then refreshes the button.
    /// </summary>
    private async Task DetectSetCodesAsync(IReadOnlyList<string> codes, IReadOnlyList<CisInfoEntry>? entries = null)
    {
        if (_catalogClient == null || !ProductGroupRules.CanFormSets(_productGroup))
        {
            return;
        }
        // Group the codes by their GTIN normalised to 14 digits.
        var byGtin = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var code in codes)
        {
            try
            {
                // Padding gives one key per product, so a 13-digit GTIN gets one leading zero.
                // Codes that fail to parse are skipped silently.
                var gtin = MarkingCodeStructure.Parse(code).Gtin.PadLeft(14, '0');
                if (!byGtin.TryGetValue(gtin, out var list)) { byGtin[gtin] = list = []; }
                list.Add(code);
            }
            catch { }
        }
        if (byGtin.Count == 0) { return; }
        // The signature hashes the sorted code keys, so order does not matter but duplicates do. A
        // match younger than 60 000 ms of TickCount64 skips the catalogue entirely.
        var signature = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(string.Join("\n", codes.Select(CodeKey).OrderBy(x => x, StringComparer.Ordinal)))));
        if (signature == _setDetectionSignature && Environment.TickCount64 - _setCheckedAt < 60_000)
        {
            UpdateSetReleaseMethod(entries);
            ShowSetButton();
            return;
        }
        ResetSetDetection();
        // ResetSetDetection bumps the revision. The captured value shows after each await whether
        // a newer detection or reset has started meanwhile.
        var revision = _setDetectionRevision;
        try
        {
            // Query all GTINs first, then re-query those without a complete set card.
            var cards = new List<ProductCardInfo>();
            try
            {
                // A failure of the first catalogue query is swallowed, and every GTIN then falls
                // into the second query below.
                cards.AddRange(await _catalogClient.GetProductInfoAsync([.. byGtin.Keys], signatureCertificateThumbprint: null));
            }
            catch { }
            var completeSetCards = cards.Where(c => c.IsSet == true && c.SetGtins is { Count: > 0 } && !string.IsNullOrWhiteSpace(c.Gtin))
                .Select(c => c.Gtin!.PadLeft(14, '0')).ToHashSet(StringComparer.Ordinal);
            // Only GTINs without a complete set card are queried again, this time with
            // recursiveSets false.
            var remaining = byGtin.Keys.Where(gtin => !completeSetCards.Contains(gtin)).ToList();
            if (remaining.Count > 0)
            {
                cards.AddRange(await _catalogClient.GetProductInfoAsync(remaining, signatureCertificateThumbprint: null, recursiveSets: false));
            }
            // A stale catalogue request must not reassociate old cards with a changed manually edited code list.
            if (revision != _setDetectionRevision) { return; }
            foreach (var card in cards.Where(c => c.IsSet == true && c.SetGtins is { Count: > 0 } && !string.IsNullOrWhiteSpace(c.Gtin)))
            {
                var gtin = card.Gtin!.PadLeft(14, '0');
                if (byGtin.TryGetValue(gtin, out var parentCodes))
                {
                    // Each set GTIN keeps its distinct codes; GTINs that are not sets are not
                    // stored.
                    _setCodesByGtin[gtin] = parentCodes.Distinct(StringComparer.Ordinal).ToList();
                }
            }
            // Cache the result only when every GTIN resolved to a usable card.
            var resolved = cards.Where(c => c.Gtin != null && (c.IsSet == false || c.IsSet == true && c.SetGtins is { Count: > 0 })).Select(c => c.Gtin!.PadLeft(14, '0')).ToHashSet(StringComparer.Ordinal);
            if (byGtin.Keys.All(resolved.Contains))
            {
                _setDetectionSignature = signature;
                _setCheckedAt = Environment.TickCount64;
            }
            UpdateSetReleaseMethod(entries);
            ShowSetButton();
        }
        catch (Exception ex)
        {
            AppErrorLog.Write(ex, "Определение состава комплектов не выполнено. Товарная группа: " + _productGroup + ".");
            // Only resetting when no newer detection has started keeps a stale failure from wiping
            // newer results.
            if (revision == _setDetectionRevision) { ResetSetDetection(); }
        }
    }
    // Take the emission type of the first matched set code that reports one.
    private void UpdateSetReleaseMethod(IReadOnlyList<CisInfoEntry>? entries)
    {
        if (entries == null)
        {
            return;
        }
        // Only entries whose padded GTIN is a detected set GTIN are considered; the first
        // non-blank emission type wins.
        var method = entries.Select(e => e.CisInfo)
            .Where(info => info != null && _setCodesByGtin.ContainsKey((info.Gtin ?? string.Empty).PadLeft(14, '0')))
            .Select(info => info!.EmissionType?.ToUpperInvariant()).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        // Unrecognised or missing emission types map to an empty string, which
        // ResolveSetReleaseMethod treats as undetected.
        _detectedSetReleaseMethod = method switch
        {
            EmissionType.SelfMade => ReleaseMethodType.SelfMade,
            EmissionType.Unmanaged => ReleaseMethodType.Unmanaged,
            ReleaseMethodType.Contractor or EmissionType.StateWarehouse or EmissionType.CiswithdrawalRestoration => method,
            _ => string.Empty,
        };
    }

    private void ShowSetButton()
    {
        // The count is the total number of codes across all set GTINs. The button is shown only
        // when it is above zero and is disabled while busy.
        var count = _setCodesByGtin.Values.Sum(x => x.Count);
        FormSetsButton.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        FormSetsButton.Content = count > 0 ? "Составить комплекты (" + count : "Составить комплекты";
        FormSetsButton.IsEnabled = !_busy && count > 0;
    }
    private void ResetSetDetection()
    {
        _setCodesByGtin.Clear();
        _detectedSetReleaseMethod = string.Empty;
        _setDetectionRevision++;
        _setDetectionSignature = string.Empty;
        // The null check covers calls made before the button field is assigned.
        if (FormSetsButton != null) { FormSetsButton.Visibility = Visibility.Collapsed; FormSetsButton.Content = "Составить комплекты"; }
    }
    /// <summary>
    /// When no sets are known yet, detection runs on a fresh read of the codes without lookup
    /// entries, so the detected release method is not refreshed in that case. Errors are logged and
    /// shown as an information box.
    /// </summary>
    private async void FormSetsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) { return; }
        try
        {
            if (_trueApiClient == null || _catalogClient == null || string.IsNullOrWhiteSpace(_organisationInn) || string.IsNullOrWhiteSpace(_thumbprint))
            {
                throw new InvalidOperationException("Перед формированием агрегатов загрузите и выберите пул разрешительных документов.");
            }
            if (!ProductGroupRules.CanFormSets(_productGroup))
            {
                throw new InvalidOperationException("Для товарной группы «" + ProductGroups.ToRu(_productGroup) + "» СУЗ обычно не требует формировать агрегат/комплект: обычные коды эмиттированы с признаком Set=False. Убедитесь, что это действительно автомат/набор с SetGTIN, затем используйте выпуск набора товаров.");
            }
            if (_setCodesByGtin.Count == 0)
            {
                SetBusy(true, "Проверка состава комплектов…");
                await DetectSetCodesAsync(ReadCodes());
            }
            if (_setCodesByGtin.Count == 0)
            {
                throw new InvalidOperationException("Коды не определены как комплекты/агрегаты СУЗ. Нажмите «Проверить коды» или приобретите коды с признаком «Set», затем используйте этот этап до ввода в оборот.");
            }
            var releaseMethod = ResolveSetReleaseMethod();
            // Busy is cleared before ShowDialog, which blocks until the workflow dialog closes, so
            // the window is not left marked busy behind it.
            SetBusy(false);
            CheckedSetWorkflow.Create(DialogOwner, _trueApiClient, _catalogClient, () => _client, _thumbprint, _organisationInn, _productGroup, releaseMethod, _setCodesByGtin.Values.SelectMany(codes => codes), ReadCodes(), "Подготовка состава СУЗ для СУЗБГ/ЗАК…").ShowDialog();
        }
        catch (Exception ex)
        {
            AppErrorLog.Write(ex, "Ошибка начала формирования комплекта. Товарная группа: " + _productGroup + ".");
            MessageBox.Show(DialogOwner, AppErrorLog.ForUser(ex), "Составить комплекты", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally { SetBusy(false); UpdateActionState(); }
    }

    /// <summary>
    /// Precedence runs from the explicitly chosen release method, to the one detected from set
    /// codes, to the code pool record for these set codes. Any result outside the four accepted
    /// types, empty included, ends in the exception.
    /// </summary>
    private string ResolveSetReleaseMethod()
    {
        var releaseMethod = _releaseMethod.Trim().ToUpperInvariant();
        if (releaseMethod.Length == 0)
        {
            // Fall back to the form detected from the set codes.
            releaseMethod = _detectedSetReleaseMethod;
        }
        // Otherwise look the form up in the code pool.
        if (releaseMethod.Length == 0)
        {
            var codes = _setCodesByGtin.Values.SelectMany(x => x).ToHashSet(StringComparer.Ordinal);
            releaseMethod = CodePoolStore.FindReleaseMethod(_organisationInn, codes)?.Trim().ToUpperInvariant() ?? string.Empty;
        }
        if (releaseMethod is not (ReleaseMethodType.SelfMade or ReleaseMethodType.Unmanaged or ReleaseMethodType.Contractor or ReleaseMethodType.StateWarehouseStore))
        {
            throw new InvalidOperationException("Форма ввода в оборот определена некорректно. Выберите самостоятельный ввод, формирование на производстве или получение по договору.");
        }
        return releaseMethod;
    }

    /// <summary>
    /// Errors are grouped by the text after the first ": ", dropping the code prefix. For example,
    /// "A: X", "B: X" and "C: Y" give two bullet lines with counts 2 and 1.
    /// </summary>
    private static string BuildCodeErrorMessage(IReadOnlyList<string> errors)
    {
        var grouped = errors.GroupBy(error => error[(error.IndexOf(": ", StringComparison.Ordinal) + 2)..]).ToList();
        // When every code failed with the no-data message, the text points to a temporary service
        // failure rather than bad codes.
        if (grouped.Count == 1 && grouped[0].Key == "Token.CIS не вернул данные по коду.")
        {
            return $"Проверены все {errors.Count} кодов. Token.CIS и резервный сервис проверки кодов не вернули по ним данных — возможно, сервис временно недоступен.{Environment.NewLine}{Environment.NewLine}Повторите проверку, не собирая файл заново. При повторном отказе не коды неверные, а проверка временно не удалась.";
        }
        // A single shared reason of any other kind is presented as a product-group or access
        // problem.
        if (grouped.Count == 1)
        {
            return $"Проверены все {errors.Count} кодов. Причина: {grouped[0].Key}{Environment.NewLine}{Environment.NewLine}Код сформирован правильно, но группа эмиссии отсутствует в выбранном пуле документов. Выберите верную группу («одежды», «автомобильные покрышки», «обуви», «молоко. готовая продукция», «молочная продукция», «духи. туалетная вода», «бытовая химия», «упакованная вода» или «фототовары») или загрузите документ/аккаунт с доступом к нужной группе кодов.";
        }
        var summary = string.Join(Environment.NewLine, grouped
            .Select(group => "• " + group.Key + " — " + group.Count() + " шт."));
        return $"Проверены все {errors.Count} кодов. Отчёт о вводе ещё не отправлялся.{Environment.NewLine}{Environment.NewLine}Проблемы:{Environment.NewLine}{summary}{Environment.NewLine}{Environment.NewLine}Исправьте список кодов и выполните проверку повторно.";
    }

    private async void CheckStatusButton_Click(object sender, RoutedEventArgs e)
    {
        // Clicks are ignored while busy or before a report id exists; failures are shown but not
        // logged.
        if (_busy || string.IsNullOrWhiteSpace(_reportId))
        {
            return;
        }
        try
        {
            SetBusy(true, "Проверка статуса отчёта…");
            await ShowStatusAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(DialogOwner, AppErrorLog.ForUser(ex), "Проверка статуса", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Exact, case-sensitive match on four statuses, and null is never final. CheckCodesAsync uses
    /// it to decide which reports' sent codes count as already reported.
    /// </summary>
    internal static bool IsFinalStatus(string? status) => status is "OPERATION_ACCEPTED" or "COMPLETED" or "PARTITIAL_ERROR" or "ERROR";
}
