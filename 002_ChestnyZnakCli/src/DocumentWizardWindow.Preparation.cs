/*
 * Prepares the data the document wizard needs before it sends an operation. The cross-border and
 * introduction paths turn grid rows into product dictionaries. The introduction path nests set
 * members under their set, using the aggregate-to-children and child-to-parent maps that the
 * set-structure loaders fill from cis info. The union export path checks the entered codes through
 * batched cis-info calls, level by level, and stores the verified details with a prepare key. The
 * export is built only while that key still matches the current operation, permit kind, country
 * and codes. The shelf-life members turn the operation date plus an entered period, or a catalog
 * period loaded beforehand, into expiration dates.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ClosedXML.Excel;
using Microsoft.Win32;

namespace ChestnyZnakCli;

public partial class DocumentWizardWindow : Window
{
    /// <summary>
    /// True when the prepared state is stale for the current inputs, or card problems are still
    /// listed. It is also true for operations "18" and "35" when any row lacks a 10-digit TN VED.
    /// The `is` pattern binds tighter than &amp;&amp;, so the row scan runs only for those two
    /// codes.
    /// </summary>
    private bool NeedsCatalogRefresh() =>
        _preparedKey != PrepareKey() || _cardProblems.Count > 0 ||
        (Selected.Code is "18" or "35" && ReadCodeRows().Any(row => !IsTnved10(row.Tnved)));

    /// Shared pre-checks and product mapping for the cross-border operations.
    /// Beer sums are added for the beer product group.
    private List<Dictionary<string, object?>> CrossborderProducts(List<WizardCodeRow> rows)
    {
        // Every row is checked before any product is built, so a single bad row fails the whole
        // call and no partial list is returned.
        foreach (var row in rows)
        {
            if (row.ApiPackageType != "SET")
                throw new InvalidOperationException("В комплекте из формы не удалось определить тип упаковки SET для выбранной операции");
            if (!IsTnved10(row.Tnved))
                throw new InvalidOperationException($"Для кода {row.Gtin} данные получены не из формы ТН ВЭД ЕАЭС — кодом Приморья и транзита можно перемещать товары только из перечня 23.06.2020 № 722");
        }
        return rows.Select(row =>
        {
            // Cross-border lines always key the code as unitSerialNumber, unlike the introduction
            // path, which takes its key from the caller.
            var product = Product("unitSerialNumber", row.Code, row.Tnved, PermitData(row.Code));
            if (_productGroup == "beer")
            {
                // Cost and tax are parsed as whole integers and excise as a decimal with a comma
                // accepted. Example: cost "1500", tax "200", excise "12,5" passes with excise
                // 12.5. Excise "12,345" fails the two-decimal check, and cost "200" with tax "200"
                // fails because cost must exceed tax. AllowDecimalPoint alone rejects a sign or
                // surrounding spaces in the excise.
                if (!long.TryParse(row.BeerCost, out var cost) ||
                    !long.TryParse(row.BeerTax, out var tax) ||
                    !decimal.TryParse(row.BeerExcise.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var excise) ||
                    tax < 0 || cost <= tax || cost > 99999999999999999L ||
                    excise < 0.01m || excise > 99999999999999999.99m || decimal.Round(excise, 2) != excise)
                    throw new InvalidOperationException("Для Приморья и таможенного транзита все суммы пива из Березников — целые копейки больше 0,00, отпускная стоимость больше акциза, а ставка акциза — денежная сумма за литр: " + row.Code);
                // The sums are stored as numbers, not strings, so they serialize as numeric
                // values.
                product["costWithoutVatInRubleCoins"] = cost;
                product["taxAmountInRubleCoins"] = tax;
                product["excise"] = excise;
            }
            return product;
        }).ToList();
    }

    /// <summary>
    /// Blank input gives "" instead of an error. Anything else must resolve through Oksm.ToCode,
    /// and a null result becomes an exception that quotes the trimmed text.
    /// </summary>
    private static string CountryCodeOrEmpty(string text)
    {
        text = text.Trim();
        if (text.Length == 0) return "";
        return Oksm.ToCode(text) ?? throw new InvalidOperationException(
            $"Страна «{text}» не найдена в Общероссийском классификаторе стран мира (ОКСМ) — укажите название страны или 3-значный код цифрами");
    }

    /// Builds the product lines of the document. A code whose parent set is
    /// also in the grid travels inside that set; a set goes as one line with
    /// its members listed under it and must have all its members in the grid.
    private List<Dictionary<string, object?>> IntroductionProducts(
        List<WizardCodeRow> rows, string key, string extra2)
    {
        // Rows are keyed by their document identification code. TryAdd keeps the first row of a
        // repeated code, so duplicates produce one product line.
        var byId = new Dictionary<string, WizardCodeRow>(StringComparer.Ordinal);
        foreach (var row in rows) byId.TryAdd(DocumentIdentificationCode(row.Code), row);
        // An orphan is a code whose recorded parent is missing from the grid. All orphans are
        // counted, but only the first is quoted in the message.
        var orphans = byId.Keys.Where(id =>
            _childParent.TryGetValue(id, out var parent) && !byId.ContainsKey(parent)).ToList();
        if (orphans.Count > 0)
            throw new InvalidOperationException(
                $"В таблице нет {orphans.Count} родительских кодов набора. Без них комплект в документе собирается частями, после обработки СУТ оказывается склеенным по неполному составу и после этого не расклеивается." +
                " Добавьте коды или удалите частичные комплекты, например: " + orphans[0]);
        var products = new List<Dictionary<string, object?>>();
        // Each remaining key is either skipped as a member of a present set, emitted as a plain
        // line, or emitted as a set carrying its members.
        foreach (var (id, row) in byId)
        {
            // A direct child of a set already in the grid travels with its set.
            if (_childParent.TryGetValue(id, out var parentId) && byId.ContainsKey(parentId)) continue;
            // A code with no entry in the aggregate map, or an empty child list, is treated as a
            // plain product.
            if (!_aggregateChildren.TryGetValue(id, out var children) || children.Count == 0)
            {
                products.Add(Product(key, row.Code, ResolveTnved(row, extra2), PermitData(row.Code)));
                continue;
            }
            // A set goes into the document only with all its members.
            var missing = children.Where(c => !byId.ContainsKey(c)).ToList();
            if (missing.Count > 0)
                throw new InvalidOperationException(
                    $"В таблице нет {missing.Count} кодов из состава набора {id}." +
                    " Комплект в документ добавляется только целиком, под новым кодом набора, а тара идет кодами её дочерних кодов. " +
                    "Добавьте недостающие коды, чтобы комплект сохранил состав.");
            // Indexing byId cannot fail here, because the missing-members check above has already
            // thrown for any absent child.
            var members = children.Select(c => byId[c]).ToList();
            var tnved = ResolveTnved(row, extra2);
            // Without a 10-digit TN VED of its own, the set takes the first one
            // found among its members.
            if (!Full(tnved))
                tnved = members.Select(c => ResolveTnved(c, extra2)).FirstOrDefault(Full) ?? tnved;
            // For the "lp" group a set carries no permit data. For other groups it uses its own,
            // or else the first non-empty permit found among its members in child order.
            var permit = Array.Empty<object?>();
            if (_productGroup != "lp")
            {
                permit = PermitData(row.Code);
                if (permit.Length == 0)
                    permit = members.Select(c => PermitData(c.Code)).FirstOrDefault(p => p.Length > 0) ?? Array.Empty<object?>();
            }
            // Product validates the TN VED through RequiredTnved10, so a set whose own and member
            // TN VEDs all lack 10 digits still fails here.
            var product = Product(key, row.Code, tnved, permit);
            // The set's members are listed under it.
            product["cisList"] = members
                .Select(c => Product(key, c.Code, ResolveTnved(c, extra2), PermitData(c.Code)))
                .ToList<object?>();
            products.Add(product);
        }
        return products;

        // Only digits are counted, so spacing does not matter. For example, "6403 99 930 0" has 10
        // digits and counts as full.
        static bool Full(string value) => value.Count(char.IsDigit) == 10;
    }

    /// One product line: the identification code under the given key, the
    /// 10-digit TN VED and the permit data.
    private static Dictionary<string, object?> Product(
        string key, string code, string tnved, object?[] permitData) =>
        WithPermitData(new Dictionary<string, object?>
        {
            [key] = DocumentIdentificationCode(code),
            ["productTnved"] = RequiredTnved10(tnved),
        }, permitData);

    /// <summary>
    /// The early return keeps the handler inert while either control is still null.
    /// </summary>
    private void ShelfLife_Changed(object sender, RoutedEventArgs e)
    {
        if (ShelfComputedText is null || ShelfQtyTextBox is null) return;
        // In catalog mode the manual period inputs are disabled, because the period comes per GTIN
        // at send time.
        ShelfQtyTextBox.IsEnabled = ShelfUnitCombo.IsEnabled = !(ShelfFromCatalogCheck.IsChecked ?? false);
        if (ShelfFromCatalogCheck.IsChecked ?? false)
        {
            ShelfComputedText.Text = "Срок годности подставляется из карточки каталога по GTIN каждого кода при отправке";
            return;
        }
        // The preview appears only for a positive integer quantity and a chosen operation date.
        // Any other input clears the text.
        ShelfComputedText.Text = int.TryParse(ShelfQtyTextBox.Text, out var quantity) && quantity > 0 &&
            OperationDatePicker.SelectedDate is { } operationDate
                ? "Срок годности останется прежним: окончание будет " + ShelfLife.Add(operationDate, quantity, ShelfUnit()).ToString("dd.MM.yyyy")
                : "";
    }

    /// <summary>
    /// With no selection, or a tag that is not a string, the unit falls back to "месяц".
    /// </summary>
    private string ShelfUnit() =>
        (ShelfUnitCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "месяц";

    /// Loads the catalog shelf life per GTIN of the entered codes when the
    /// operation uses the «из каталога» mode.
    private async Task LoadShelfLifeAsync()
    {
        // The cache is reset on every call, so periods from earlier codes never survive. It stays
        // empty unless the operation is the withdrawal and catalog mode is on.
        _catalogShelfLife = new Dictionary<string, (int, string)>(StringComparer.Ordinal);
        if (Selected.Code != Api.DocWithdraw || !(ShelfFromCatalogCheck.IsChecked ?? false)) return;
        if (_catalogClient is null)
            throw new InvalidOperationException("Клиент каталога НСИ не настроен — срок годности из каталога взять неоткуда");
        SetBusy(true, "Срок годности из каталога…");
        // One GTIN per grid row is passed. The busy state is cleared in finally even when loading
        // throws.
        try { _catalogShelfLife = await ShelfLife.LoadAsync(_catalogClient, ReadCodeRows().Select(r => ExtractGtin(r.Code))); }
        finally { SetBusy(false); }
    }

    /// Expiration date (dd.MM.yyyy) for one code: the operation date plus the
    /// catalog shelf life of its GTIN or the entered period. Returns "" when
    /// neither mode applies.
    private string CorrectionExpirationFor(string code)
    {
        // Returns "" when neither catalog mode nor a positive quantity is set. Only then is the
        // operation date optional.
        var fromCatalog = ShelfFromCatalogCheck.IsChecked ?? false;
        var hasQuantity = int.TryParse(ShelfQtyTextBox.Text, out var quantity) && quantity > 0;
        if (!fromCatalog && !hasQuantity) return "";
        if (OperationDatePicker.SelectedDate is not { } start)
            throw new InvalidOperationException("Для операции «Корректировка сведений произошедших событий» + «Изменение срока годности» укажите «Дата операции» — срок годности делается от неё");
        // The manual period is applied identically to every code, regardless of its GTIN.
        if (!fromCatalog)
            return ShelfLife.Add(start, quantity, ShelfUnit()).ToString("dd.MM.yyyy");
        // Catalog mode relies on _catalogShelfLife from LoadShelfLifeAsync, which fills it only
        // for the withdrawal operation. Otherwise the dictionary is empty and every lookup here
        // throws.
        if (!_catalogShelfLife.TryGetValue(ExtractGtin(code), out var life))
            throw new InvalidOperationException(
                "В каталоге Национального цифрового фонда нет карточки — нет «Срока годности» (пустой справочник — в СУТ тоже, иной ответ — отсутствует доступ к НСИ ЦРПТ) для GTIN " + ExtractGtin(code));
        return ShelfLife.Add(start, life.Value, life.Unit).ToString("dd.MM.yyyy");
    }

    private void EaeuCountryChanged(object sender, SelectionChangedEventArgs e)
    {
        // The scan panel is shown only for the LkOut operation when EaeuExport.AllowsAggregates
        // accepts the product group and the chosen country.
        ExportScanPanel.Visibility = (OperationCombo.SelectedItem as OperationItem)?.Code == Api.LkOut &&
            EaeuExport.AllowsAggregates(_productGroup, EaeuCountryCombo.SelectedValue?.ToString() ?? "")
                ? Visibility.Visible : Visibility.Collapsed;
        // The country is part of the prepared export: an earlier verification
        // no longer applies.
        _preparedKey = _eaeuKey = "";
        // Verified details are dropped together with the key, so BuildEaeuDocument refuses until
        // preparation runs again.
        _eaeuVerified.Clear();
        // Send-button state is recomputed after the reset.
        UpdateSendState();
    }

    private EaeuExport.Header EaeuHeader()
    {
        // Text fields are trimmed. A missing document date throws before a missing operation date
        // is checked.
        var group = _productGroup;
        var senderInn = _participantInn;
        var counterparty = CounterpartyTextBox.Text.Trim();
        var receiverName = Extra1TextBox.Text.Trim();
        var country = EaeuCountryCombo.SelectedValue?.ToString() ?? "";
        var gln = Extra3TextBox.Text.Trim();
        var number = DocumentNumberTextBox.Text.Trim();
        _ = DocumentDatePicker.SelectedDate ?? throw new InvalidOperationException("Укажите дату документа");
        _ = OperationDatePicker.SelectedDate ?? throw new InvalidOperationException("Укажите дату операции");
        return new EaeuExport.Header(group, senderInn, counterparty, receiverName, country, gln, number,
            DocumentDatePicker.SelectedDate.Value, OperationDatePicker.SelectedDate.Value);
    }

    /// Builds the export from the entered codes and verified cis data.
    /// Refuses unless the header and codes are the verified ones.
    private object BuildEaeuDocument(List<WizardCodeRow> rows)
    {
        // Comparing against PrepareKey blocks an export built from verification of different
        // codes, operation, permit kind or country.
        if (_eaeuKey != PrepareKey())
            throw new InvalidOperationException("Выгрузка Союза приготовлена для других выбранных действий или кодов — подготовьте её снова");
        var products = rows.Select(r => new EaeuExport.Product(r.Code, r.EaeuProduction,
            r.EaeuExpiration, r.EaeuVariable, r.EaeuWeight, r.EaeuCost, r.EaeuTax)).ToList();
        // Today's date is passed to EaeuExport.Build along with the header, products and verified
        // cis details.
        return EaeuExport.Build(EaeuHeader(), products, _eaeuVerified, DateTime.Today);
    }

    /// Verifies through cises/info every entered code and, level by level, the
    /// children of verified aggregates, then fills the export defaults
    /// (production and expiration dates, weight). `initial` holds an already
    /// read first level.
    private async Task PrepareEaeuCodesAsync(List<CisInfoEntry>? initial = null)
    {
        // The country must be one of those EaeuExport.Countries lists for the current product
        // group.
        var country = EaeuCountryCombo.SelectedValue?.ToString() ?? "";
        if (!EaeuExport.Countries(_productGroup).Contains(country))
            throw new InvalidOperationException("Выберите страну назначения груза по классификатору Союза");
        var rows = ReadCodeRows();
        // The range is 1 to EaeuExport.MaxProducts rows, and the message states that limit as
        // 30000.
        if (rows.Count is < 1 or > EaeuExport.MaxProducts)
            throw new InvalidOperationException("Выгрузка Союза принимает от 1 до 30000 кодов маркировки");
        var key = PrepareKey();
        // The previous busy flag is restored in finally, so a caller that was already busy stays
        // busy afterwards.
        var wasBusy = _busy;
        _eaeuKey = "";                                     // stale until re-verified
        _eaeuVerified.Clear();
        SetBusy(true, "Проверяем коды маркировки по Честному знаку и дочерние коды агрегатов…");
        try
        {
            var verified = new Dictionary<string, CisInfoDetail>(StringComparer.Ordinal);
            // attempted holds every id already requested. It later grows with children so that no
            // code is requested twice.
            var attempted = rows.Select(r => EaeuExport.Id(r.Code)).ToHashSet(StringComparer.Ordinal);
            // A caller that already read the first level passes it as initial, which skips the
            // first batch request.
            var entries = initial
                ?? await _client.GetCisInfoBatchAsync(attempted.ToList(), _productGroup, errorVerified: true);
            const int maximumAggregateLevels = 6;
            for (var level = 0; ; level++)
            {
                // Level 0 handles the entered codes. Each later pass handles the children of packs
                // and pallets found in the previous pass.
                foreach (var entry in entries)
                {
                    // An error on any single entry aborts the whole preparation.
                    if (!string.IsNullOrWhiteSpace(entry.ErrorMessage))
                        throw new InvalidOperationException(entry.ErrorMessage);
                    var info = entry.CisInfo;
                    if (info is null) continue;
                    // Index under both the returned and the requested code.
                    foreach (var id in new[] { info.Cis, info.RequestedCis })
                        if (!string.IsNullOrWhiteSpace(id)) verified[EaeuExport.Id(id)] = info;
                }
                // Every requested id, children included, must be indexed after each pass, or
                // preparation stops.
                var unresolved = attempted.Where(id => !verified.ContainsKey(id)).ToList();
                if (unresolved.Count > 0)
                    throw new InvalidOperationException(
                        $"Не удалось проверить {unresolved.Count} кодов маркировки по ресурсу cises/info: например, {unresolved[0]}");
                // Only PACK and PALLET details contribute children, and ids already attempted are
                // filtered out, so a cycle cannot loop forever.
                var children = verified.Values
                    .Where(i => EaeuExport.PackageKind(i) is "PACK" or "PALLET")
                    .SelectMany(i => i.Child ?? new List<string>())
                    .Select(EaeuExport.Id)
                    .Where(id => !attempted.Contains(id))
                    .Distinct(StringComparer.Ordinal)
                    .ToList();
                // No new children means the chain is complete.
                if (children.Count == 0) break;
                if (!EaeuExport.AllowsAggregates(_productGroup, country))
                    throw new InvalidOperationException(
                        "В таблице есть агрегаты (штрихкод Data Matrix первого уровня без роли), а для страны назначения и группы товаров регламент разрешает вывоз (агрегаты так или иначе нужно принять и передать на уничтожение) только отдельно проданной сухой и мокрой продукции в потребительской таре. У дочерних кодов запрошенных агрегатов проверить нельзя. Заявите агрегаты и добавьте их коды маркировки в таблицу");
                // Children are requested on passes 0 through 5 at most. If new children still
                // appear on pass 6, or the total would exceed EaeuExport.MaxTotalCodes,
                // preparation throws.
                if (level >= maximumAggregateLevels || attempted.Count + children.Count > EaeuExport.MaxTotalCodes)
                    throw new InvalidOperationException(
                        $"Агрегаты идут более {maximumAggregateLevels} уровней вложенности или содержат слишком много кодов (больше 100000) — проверить цепочку не удалось");
                attempted.UnionWith(children);
                entries = await _client.GetCisInfoBatchAsync(children, _productGroup, errorVerified: true);
            }
            // The key is rechecked after the awaits, because the grid or the selections may have
            // changed while requests were running.
            if (key != PrepareKey())
                throw new InvalidOperationException("Коды маркировки или вид выгрузки изменились во время проверки — подготовьте выгрузку снова");
            foreach (var r in rows)
            {
                verified.TryGetValue(EaeuExport.Id(r.Code), out var info);
                // Each entered row gets its problem text, status, package kind and Russian status,
                // whether or not its info was found.
                var problem = EaeuExport.CodeProblem(info, _productGroup, country, _participantInn);
                r.HasError = problem is not null;
                r.Result = problem is null ? "Готов к проверке уникальности" : "⚠ " + problem;
                r.ApiStatus = info?.Status ?? "";
                r.ApiPackageType = EaeuExport.PackageKind(info);
                r.Status = CisStatuses.ToRu(r.ApiStatus);
                if (info is null) continue;
                r.ProductName = info.ProductName ?? r.ProductName;
                r.Gtin = string.IsNullOrWhiteSpace(info.Gtin) ? r.Gtin : info.Gtin;
                // Production date, expiration date and weight are only filled when the field is
                // empty, so values the user entered are kept.
                if (EaeuExport.RequiresProduction(_productGroup) && r.EaeuProduction.Length == 0)
                    r.EaeuProduction = DateFormat.ToRuDate(info.ProducedDate);
                if (EaeuExport.RequiresExpiration(_productGroup) && r.EaeuExpiration.Length == 0)
                    r.EaeuExpiration = DateFormat.ToRuDate(info.ExpirationDate);
                // Weight is filled only for variable-weight rows with a positive gram value from
                // cis info.
                if (r.EaeuVariable == true && r.EaeuWeight.Length == 0 &&
                    info.ProductWeightGr is > 0 and var grams)
                    r.EaeuWeight = grams.ToString(CultureInfo.InvariantCulture);
            }
            // State is stored and the grid refreshed before the error check, so the red rows are
            // already visible when the exception surfaces.
            _eaeuVerified = verified;
            _eaeuKey = key;
            UpdateEaeuFields();
            CodesGrid.Items.Refresh();
            if (rows.Any(r => r.HasError))
                throw new InvalidOperationException(
                    "Есть коды маркировки, которые нельзя включить в выгрузку, — строки отмечены красным. Уберите их из таблицы и подготовьте снова");
        }
        finally { SetBusy(wasBusy); }
    }

    /// Key of the prepared state: operation, permit kind, the export country
    /// for operation 17 and the entered codes.
    private string PrepareKey() => Selected.Code + "|" + PermitKind + "|" +
        (Selected.Code == Api.LkOut ? EaeuCountryCombo.SelectedValue?.ToString() : "") + "|" +
        string.Join(",", ReadCodeRows().Select(r => r.Code));

    /// Fills the set maps (aggregate → children, child → parent) from
    /// already read cis info.
    private void FillSetStructure(IEnumerable<CisInfoEntry> entries)
    {
        // Both maps are replaced rather than cleared, so the previous contents are discarded
        // entirely.
        _aggregateChildren = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        _childParent = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            var info = entry.CisInfo;
            // Entries without info or with an empty cis are skipped.
            if (info?.Cis is not { Length: > 0 } cis) continue;
            var id = DocumentIdentificationCode(cis);
            // Blank child codes are dropped, and every kept id is normalized through
            // DocumentIdentificationCode so it matches the byId keys in IntroductionProducts.
            if (info.Child is { Count: > 0 } children)
                _aggregateChildren[id] = children.Where(c => !string.IsNullOrWhiteSpace(c))
                    .Select(DocumentIdentificationCode).ToList();
            if (!string.IsNullOrWhiteSpace(info.Parent))
                _childParent[id] = DocumentIdentificationCode(info.Parent);
        }
        // Recording the key lets LoadSetStructureAsync skip a request for the same operation and
        // codes.
        _setStructureKey = PrepareKey();
    }

    /// For operation 21, reads the set structure of the entered codes and
    /// fills a set's missing 10-digit TN VED from its children. Skipped when
    /// already loaded for the current codes.
    private async Task LoadSetStructureAsync()
    {
        // When the key matches, the maps already filled are kept as they are.
        if (_setStructureKey == PrepareKey()) return;
        // The maps are reset before the operation check, so operations other than "21" see empty
        // set maps and produce only plain lines.
        _aggregateChildren = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        _childParent = new Dictionary<string, string>(StringComparer.Ordinal);
        if (Selected.Code != "21") return;
        // Codes are de-duplicated before the batch request.
        var codes = ReadCodeRows().Select(r => r.Code).Distinct(StringComparer.Ordinal).ToList();
        if (codes.Count == 0) return;
        SetBusy(true, "Комплектование наборов: читаем состав из Честного знака…");
        try
        {
            // Each entry is indexed the same way as in FillSetStructure.
            foreach (var entry in await _client.GetCisInfoBatchAsync(codes, _productGroup, errorVerified: true))
            {
                var info = entry.CisInfo;
                if (info?.Cis is not { Length: > 0 } cis) continue;
                var id = DocumentIdentificationCode(cis);
                if (info.Child is { Count: > 0 } children)
                    _aggregateChildren[id] = children.Where(c => !string.IsNullOrWhiteSpace(c))
                        .Select(DocumentIdentificationCode).ToList();
                if (!string.IsNullOrWhiteSpace(info.Parent))
                    _childParent[id] = DocumentIdentificationCode(info.Parent);
            }
            // Grid rows are keyed by identification code, and the first row wins for a repeated
            // code.
            var rows = ReadCodeRows().GroupBy(r => DocumentIdentificationCode(r.Code))
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            // Only sets present in the grid whose own TN VED lacks 10 digits are filled. A null TN
            // VED also qualifies.
            foreach (var (aggregate, children) in _aggregateChildren)
            {
                if (!rows.TryGetValue(aggregate, out var row)) continue;
                if (row.Tnved?.Count(char.IsDigit) == 10) continue;
                // Take the first 10-digit TN VED among the set's children.
                var match = children.Select(c => rows.GetValueOrDefault(c)?.Tnved ?? "")
                    .FirstOrDefault(t => t.Count(char.IsDigit) == 10);
                if (match is not null) row.Tnved = match;
            }
            // The grid is refreshed so that any filled TN VED shows in the rows.
            CodesGrid.Items.Refresh();
        }
        finally { SetBusy(false); }
    }
}
