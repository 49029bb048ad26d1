/*
 * Drives a WPF panel that checks, signs and submits aggregation documents for a list of marking
 * codes, then follows their processing status. Entered codes become roots, and their nested
 * composition is fetched breadth-first and validated locally before any send. A journal file keyed
 * by a hash of the document stops the same composition from being sent twice. After a successful
 * ВЫВОД_ИЗ_ОБОРОТА document, the new parent aggregation is re-read and compared with the roots,
 * and only then are Data Matrix printing and Excel export of its number enabled. Any edit to
 * codes, target or mode resets the confirmed state through a shared gate.
 */
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ClosedXML.Excel;
using ZXing;
using ZXing.Common;
using ZXing.Rendering;
using Microsoft.Win32;

namespace ChestnyZnakCli;

public sealed class AtkWorkspace : PackagingEditor
{
    readonly TrueApiClient _client;
    readonly NationalCatalogClient? _catalog;
    /// <summary>
    /// _scope is captured from EnvironmentMode.CacheScope once, at construction; ProcessAsync and
    /// ConfirmedNumber compare it with the current value and refuse to work if the environment has
    /// changed since.
    /// </summary>
    readonly string _thumbprint, _group, _inn, _scope;
    readonly ComboBox _mode = new() { MinWidth = 260, HorizontalAlignment = HorizontalAlignment.Left };
    readonly TextBox _target = new() { MaxWidth = 520, HorizontalAlignment = HorizontalAlignment.Stretch };
    readonly TextBlock _label = new() { Text = "ИВ владельца чужого предмета" }, _hint = new() { Margin = new(0, 8, 0, 4), TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Export rows cached by exact code; filled from the first fetch round of a ВЫВОД_ИЗ_ОБОРОТА
    /// check and from export lookups, and emptied on every gate reset.
    /// </summary>
    readonly Dictionary<string, AtkExportRow> _products = new(StringComparer.Ordinal);
    /// <summary>
    /// Roots the confirmed aggregation was verified to contain; every confirmation or reset assigns
    /// a new array, which SaveConfirmedExcelAsync relies on to detect a change by reference.
    /// </summary>
    string[] _confirmedCodes = Array.Empty<string>();
    /// <summary>
    /// Parent aggregation code confirmed by ReceiptAsync; null hides print and export and makes
    /// ConfirmedNumber throw.
    /// </summary>
    string? _assigned;
    readonly Button _next, _print, _export;
    string? _completedJournal;
    readonly TextBlock _receiptMark = new() { VerticalAlignment = VerticalAlignment.Center };

    public AtkWorkspace(TrueApiClient client, string thumbprint, string group, string inn, NationalCatalogClient? catalog = null)
    {
        _client = client; _thumbprint = thumbprint; _group = group; _inn = inn; _scope = EnvironmentMode.CacheScope; _catalog = catalog;
        Panel.Children.Add(new TextBlock { Text = "Операции АТК", FontSize = 18, FontWeight = FontWeights.SemiBold });
        Label(ProductGroups.ToRu(group));
        _mode.ItemsSource = new[] { "Вывести из оборота", "Запросить КМ", "Вернуть КМ", "Переразметить мерный отпуск" };
        Panel.Children.Add(_mode); Panel.Children.Add(_label); Panel.Children.Add(_target); Panel.Children.Add(_hint);
        _mode.SelectionChanged += (_, _) =>
        {
            // The target field is shown only for modes 1 and 2, the two mapped to
            // ИСП_ИНОГО_ВЛАДЕЛЬЦА.
            _label.Visibility = _target.Visibility = _mode.SelectedIndex is 1 or 2 ? Visibility.Visible : Visibility.Collapsed;
            _hint.Text = _mode.SelectedIndex == 3 ? "" : "Проверяются статусы, обязательные реквизиты и текущее владение. Ничего не отправляется" + Environment.NewLine + "Можно сразу комплектовать следующую";
            Result.Clear();
        };
        // Setting the index fires only the handler above; Gate is subscribed later because it
        // touches buttons that are not created yet.
        _mode.SelectedIndex = 0;
        _target.HorizontalAlignment = HorizontalAlignment.Left; _target.Width = 260;
        AddCodeEditor();
        var tools = Toolbar();
        var check = ActionButton(tools, ProcessCheck, () => ProcessAsync(false));
        var send = ActionButton(tools, ProcessSend, () => ProcessAsync(true)); send.ClearValue(FrameworkElement.StyleProperty);
        var receipt = ActionButton(tools, "Проверить текущий документ", CheckCurrentReceiptAsync);
        _print = ActionButton(tools, ProcessPrintAdd, PrintAssigned); _export = ActionButton(tools, ProcessExport, ExportAssignedAsync);
        _next = ActionButton(tools, "Следующая по ТЗ", () =>
        {
            // Renaming the finished journal frees its hash, so the same composition can be
            // submitted again later; this runs before Codes.Clear, whose change event runs Gate
            // and nulls _completedJournal.
            if (_completedJournal is not null && File.Exists(_completedJournal)) File.Move(_completedJournal, _completedJournal + ".completed-" + Guid.NewGuid().ToString("N") + ".json");
            Codes.Clear();
            _target.Clear();
            return Task.CompletedTask;
        });
        // Runs on every edit of codes, target or mode, and once at startup. It enables checking,
        // sending and the status lookup only when codes are present and, for ИСП_ИНОГО_ВЛАДЕЛЬЦА,
        // the target is non-empty. It also drops all confirmed state, so a stale number cannot be
        // printed for changed input.
        void Gate()
        {
            bool ready = !string.IsNullOrWhiteSpace(Codes.Text) && (Operation != "ИСП_ИНОГО_ВЛАДЕЛЬЦА" || Target.Length > 0);
            check.IsEnabled = send.IsEnabled = receipt.IsEnabled = ready;
            _completedJournal = null;
            ClearConfirmedNumber();
            _products.Clear();
            _next.Visibility = Visibility.Collapsed;
            Result.Clear();
        }
        _target.TextChanged += (_, _) => Gate();
        _mode.SelectionChanged += (_, _) => Gate();
        Codes.TextChanged += (_, _) => Gate();
        Gate();
        var resultRow = new DockPanel();
        resultRow.Children.Add(_receiptMark);
        resultRow.Children.Add(Result);
        // Any removal of text, including replacement through Result.Text or Result.Clear, wipes
        // the status mark, while AppendText keeps it; callers therefore set the text first and the
        // mark after.
        Result.TextChanged += (_, e) =>
        {
            if (e.Changes.Any(change => change.RemovedLength > 0))
                _receiptMark.Inlines.Clear();
        };
        Panel.Children.Add(resultRow);
    }
    /// <summary>
    /// Modes 1 and 2 share ИСП_ИНОГО_ВЛАДЕЛЬЦА and differ only by ActionCode, 4 and 3.
    /// </summary>
    string Operation => _mode.SelectedIndex switch { 0 => "ВЫВОД_ИЗ_ОБОРОТА", 1 or 2 => "ИСП_ИНОГО_ВЛАДЕЛЬЦА", _ => "ДАННЫЕ_ЧУЖОГО_ТУ" };
    string ActionCode => _mode.SelectedIndex switch { 1 => "4", 2 => "3", _ => "" };
    string Target => Operation == "ИСП_ИНОГО_ВЛАДЕЛЬЦА" ? _target.Text.Trim() : "";
    List<string> Roots() => Lines().Select(c => MarkingCodeStructure.ForTrueApi(c, _group)).ToList();

    void ClearConfirmedNumber()
    {
        _assigned = null;
        _confirmedCodes = Array.Empty<string>();
        _print.Visibility = _export.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Roots are sorted ordinally before hashing, so codes B, A and A, B give the same journal
    /// path. The path is further split by scope, group and operation.
    /// </summary>
    string Journal(List<string> roots)
    {
        var doc = AtkDocument.Build(Operation, _inn, roots.Order(StringComparer.Ordinal).ToList(), Target, ActionCode);
        return AppDataPaths.Combine("atk-submissions", _scope, _group, Operation, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(doc)) + ".json");
    }
    async Task ProcessAsync(bool send)
    {
        if (!ProductGroupRules.CanAggregateAtk(_group) || _scope != EnvironmentMode.CacheScope) throw new InvalidOperationException("Операции АТК доступны только для табака и обуви в тестовой среде.");
        var roots = Roots();
        var doc = AtkDocument.Build(Operation, _inn, roots, Target, ActionCode);
        var journal = Journal(roots);
        // An existing journal means this composition was already sent, so sending again only
        // re-checks its status instead of creating a duplicate.
        if (send && File.Exists(journal)) { await ReceiptAsync(journal, roots); return; }
        Result.Text = "Проверяю локальный состав и каждый код";
        var graph = await LoadGraphAsync(roots);
        var errors = AtkChecks.Validate(Operation, _inn, _group, roots, graph, Target, ActionCode);
        if (errors.Count > 0) { Result.Text = string.Join(Environment.NewLine, errors); return; }
        Result.Text = $"Проверено родительских кодов: {roots.Count}; проверено всех кодов в агрегации, включая вложенные: {graph.Count}";
        // Stops after a successful check when only checking, when the panel is hidden, or unless
        // the user explicitly answers Yes; the dialog defaults to No.
        if (!send || !IsVisible || MessageBox.Show(OwnerWindow, $"{_mode.Text}\nИНН заявки: {_inn}\nРодительских кодов: {roots.Count}\n\nПродолжить?", "Подтвердите отправку документа", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        var signature = Signing.SignBytes(_thumbprint, doc, true);
        Directory.CreateDirectory(Path.GetDirectoryName(journal)!);
        // The journal is created with an empty JSON string and flushed before the network call, so
        // a lost response still leaves a marker that blocks a resend; CreateNew also throws if the
        // file already exists.
        using (var stream = new FileStream(journal, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(JsonSerializer.SerializeToUtf8Bytes("")); stream.Flush(true); }
        CreatedDocumentResult created;
        try
        {
            // ВЫВОД_ИЗ_ОБОРОТА maps to ATK_AGGREGATION, ИСП_ИНОГО_ВЛАДЕЛЬЦА to ATK_TRANSFORMATION,
            // and the rest to ATK_DISAGGREGATION.
            created = await _client.CreateDocumentAsync(_group, Operation switch { "ВЫВОД_ИЗ_ОБОРОТА" => "ATK_AGGREGATION", "ИСП_ИНОГО_ВЛАДЕЛЬЦА" => "ATK_TRANSFORMATION", _ => "ATK_DISAGGREGATION" }, DocumentFormats.Json, doc, signature);
        }
        catch (DocumentRejectedBeforeCreation exception)
        {
            // Only an explicit rejection before creation moves the journal aside, which allows
            // this composition to be sent again.
            File.Move(journal, journal + ".not-created-" + Guid.NewGuid().ToString("N") + ".json");
            Result.Text = exception.Message;
            return;
        }
        catch (Exception exception)
        {
            // After any other failure the document may exist, so the placeholder journal stays and
            // ReceiptAsync reports a missing ID instead of allowing a resend.
            Result.Text = "⏳ Нет доказательства создания ИД. Нажмите «Проверить текущий документ» перед любым повтором. " + exception.Message;
            return;
        }
        if (string.IsNullOrWhiteSpace(created.DocumentId)) throw new InvalidOperationException("Честный ЗНАК не вернул идентификатор документа");
        Result.Text = "Создан документ: " + created.DocumentId;
        var pending = journal + ".tmp";
        // The ID is written to a temporary file and then moved over the journal, so the journal
        // never holds a half-written ID.
        File.WriteAllText(pending, JsonSerializer.Serialize(created.DocumentId));
        File.Move(pending, journal, true);
        await ReceiptAsync(journal, roots);
    }

    /// <summary>
    /// Each round requests all queued codes in one batch, queues their children and removes codes
    /// already known, so each code is requested once and cycles end. Example: two roots with three
    /// children each give batches of 2 and then 6, for 8 facts.
    /// </summary>
    async Task<Dictionary<string, AtkCode>> LoadGraphAsync(List<string> roots)
    {
        var queue = new HashSet<string>(roots, StringComparer.Ordinal);
        // The ИСП_ИНОГО_ВЛАДЕЛЬЦА target is fetched with the roots so it can be validated too.
        if (Target.Length > 0) queue.Add(Target);
        var facts = new Dictionary<string, AtkCode>(StringComparer.Ordinal);
        for (int depth = 0; queue.Count > 0; depth++)
        {
            // Checked before each batch: more than 17 rounds (depth 0 to 16), or more than 30 000
            // known plus queued codes, aborts the check.
            if (depth > 16 || facts.Count + queue.Count > 30000) throw new InvalidOperationException("Частный состав содержит более 30 000 кодов или слишком длинную цепочку; табачный порог этого документа — 15 000");
            var batch = queue.ToList(); queue.Clear();
            var entries = await _client.GetCisInfoBatchAsync(batch, _group);
            // Only the first round holds the roots themselves, which are the rows later exported.
            if (depth == 0 && Operation == "ВЫВОД_ИЗ_ОБОРОТА") CacheProducts(entries);
            foreach (var entry in entries)
            {
                // The requested code is preferred as the key, so facts match the codes asked for;
                // entries with no code are dropped.
                var info = entry.CisInfo; var code = info?.RequestedCis ?? info?.Cis;
                if (code is null) continue;
                var fact = new AtkCode(code, info!.ProductGroup ?? "", info.OwnerInn ?? "", info.Status ?? "", info.StatusEx ?? "", info.EmissionType ?? "", info.GeneralPackageType ?? info.PackageType ?? "", info.TnVedEaes ?? info.TnVedEaesGroup ?? "", info.Parent ?? "", info.Child ?? [], entry.ErrorMessage ?? "");
                facts[code] = fact;
                // Children are not followed for ДАННЫЕ_ЧУЖОГО_ТУ, nor below the target when
                // ActionCode is 3.
                if (Operation != "ДАННЫЕ_ЧУЖОГО_ТУ" && (code != Target || ActionCode != "3")) queue.UnionWith(fact.Children);
            }
            queue.ExceptWith(facts.Keys);
        }
        return facts;
    }

    async Task CheckCurrentReceiptAsync()
    {
        var roots = Roots();
        await ReceiptAsync(Journal(roots), roots);
    }

    /// <summary>
    /// Polls the journal's document every 5 seconds until its status is final, returning quietly if
    /// the panel unloads. Success arms the next-button; a final failure other than TECHNICAL_ERROR
    /// moves the journal aside so a resend is possible, while TECHNICAL_ERROR keeps it blocked.
    /// </summary>
    async Task ReceiptAsync(string path, List<string> roots)
    {
        ClearConfirmedNumber();
        if (!File.Exists(path)) { Result.Text = "Для текущего состава заявки ещё нет подтверждённого ИД. Повторная отправка уже созданного состава невозможна до проверки статуса по ИД"; return; }
        // An empty ID is the placeholder written before sending, so creation was never confirmed.
        var id = JsonSerializer.Deserialize<string>(File.ReadAllText(path)); if (string.IsNullOrEmpty(id)) { Result.Text = "В журнале АТК нет идентификатора документа"; return; }
        var result = DocumentProcessingResult.Parse(await _client.GetDocumentStatusJsonAsync(id, _group));
        Result.Text = "ИД: " + id + Environment.NewLine + result.Description;
        // The mark shows a status only once it is final.
        ProcessingStatusText.Show(_receiptMark, result.Final ? result.Status : "", "");
        while (!result.Final && IsLoaded)
        {
            await Task.Delay(TimeSpan.FromSeconds(5));
            if (!IsLoaded) return;
            result = DocumentProcessingResult.Parse(await _client.GetDocumentStatusJsonAsync(id, _group));
            Result.Text = "ИД: " + id + Environment.NewLine + result.Description;
            ProcessingStatusText.Show(_receiptMark, result.Final ? result.Status : "", "");
        }
        if (result.Success) { _completedJournal = path; _next.Visibility = Visibility.Visible; }
        if (result.Failed && result.Status != "TECHNICAL_ERROR") File.Move(path, path + ".not-created-" + Guid.NewGuid().ToString("N") + ".json");
        // The aggregation is confirmed independently: the parent of the first root is read, and
        // that parent must come back under the same code, be an AGGREGATION_UNIT and have exactly
        // the roots as children, compared as a set. Only then does it become the number used for
        // printing and export.
        if (result.Success && Operation == "ВЫВОД_ИЗ_ОБОРОТА")
        {
            var one = (await _client.GetCisInfoBatchAsync([roots[0]], _group)).SingleOrDefault();
            var confirmed = one?.CisInfo;
            if (!string.IsNullOrWhiteSpace(one?.ErrorMessage) || confirmed?.Parent is not { Length: > 0 } parent)
                Result.AppendText(Environment.NewLine + "Документ успешно обработан, но созданная агрегация не подтверждена повторной проверкой. Печать и выгрузка с этим номером отключены");
            else
            {
                var aggregate = (await _client.GetCisInfoBatchAsync([parent], _group)).SingleOrDefault();
                var aggregated = aggregate?.CisInfo;
                if (string.IsNullOrWhiteSpace(aggregate?.ErrorMessage) && (aggregated?.RequestedCis ?? aggregated?.Cis) == parent && (aggregated?.GeneralPackageType ?? aggregated?.PackageType) == "AGGREGATION_UNIT" && aggregated?.Child?.ToHashSet(StringComparer.Ordinal).SetEquals(roots) == true)
                { _assigned = parent; _confirmedCodes = roots.ToArray(); _print.Visibility = _export.Visibility = Visibility.Visible; Result.AppendText(Environment.NewLine + "Создана верхняя агрегация: " + parent); }
                else Result.AppendText(Environment.NewLine + "Документ успешно обработан, но созданная агрегация не подтверждена повторной проверкой. Печать и выгрузка с этим номером отключены");
            }
        }
    }

    void CacheProducts(IEnumerable<CisInfoEntry> entries)
    {
        foreach (var entry in entries)
        {
            var info = entry.CisInfo;
            // Entries with an error or no code are skipped; a later entry for the same code
            // overwrites an earlier one.
            if (!string.IsNullOrEmpty(entry.ErrorMessage) || (info?.RequestedCis ?? info?.Cis) is not { Length: > 0 } code) continue;
            _products[code] = AtkExportRow.FromCode(code, _group, info);
        }
    }

    async Task ExportAssignedAsync()
    {
        var number = ConfirmedNumber();
        var dialog = new SaveFileDialog { Title = "Выгрузка для ЦРПТ", FileName = number + ".xlsx", Filter = "Excel 2007–2024 XLSX|*.xlsx", DefaultExt = ".xlsx", AddExtension = true, OverwritePrompt = true };
        if (dialog.ShowDialog(OwnerWindow) != true) return;
        Result.AppendText(Environment.NewLine + "Проверяю выгрузку. Поля с Маркет внутри убираются, покупателя не добавляю");
        // Returns the number of rows still lacking product details.
        var missing = await SaveConfirmedExcelAsync(dialog.FileName);
        Result.AppendText(Environment.NewLine + "Выгрузка проверена → " + dialog.FileName + (missing > 0 ? Environment.NewLine + "Код маркировки нельзя определить только по кешу; подставлено «Не определен» для " + missing + " строк" : ""));
    }

    /// <summary>
    /// Throws unless an aggregation is confirmed and the environment is still the captured one.
    /// </summary>
    string ConfirmedNumber() => _assigned is { } number && _scope == EnvironmentMode.CacheScope ? number : throw new InvalidOperationException(ProcessNoAssigned);

    async Task<int> SaveConfirmedExcelAsync(string path)
    {
        var number = ConfirmedNumber();
        var codes = _confirmedCodes;
        // Uncached codes are fetched in one batch; codes still unresolved get a bare FromCode row.
        var missing = codes.Where(c => !_products.ContainsKey(c)).ToList();
        if (missing.Count > 0)
        {
            var entries = await _client.GetCisInfoBatchAsync(missing, _group);
            CacheProducts(entries);
        }
        var rows = codes.Select(c => _products.TryGetValue(c, out var row) ? row : AtkExportRow.FromCode(c, _group)).ToArray();
        if (_catalog is not null)
            foreach (var useMirror in new[] { true, false })
            {
                var gtins = rows.Where(r => r.MissingDetails && r.Gtin.Length == 14 && r.Gtin.All(char.IsAsciiDigit)).Select(r => r.Gtin).Distinct(StringComparer.Ordinal).ToList();
                if (gtins.Count == 0) break;
                // Cards are keyed by normalized GTIN but looked up with the row's GTIN as stored;
                // each card is applied only while the row still reports missing details.
                var catalog = (await _catalog.GetProductInfoAsync(gtins, useMirror: useMirror)).ToLookup(c => LabelCatalogData.NormalizeGtin(c.Gtin));
                for (int i = 0; i < rows.Length; i++)
                    foreach (var card in catalog[rows[i].Gtin])
                        if (rows[i].MissingDetails) rows[i] = rows[i].WithCard(card);
            }
        // Across the awaits, the number and the very same codes array must still be current; any
        // reset or new confirmation replaces the array, so a stale file is never written.
        if (ConfirmedNumber() != number || codes != _confirmedCodes) throw new InvalidOperationException("Номер АТК изменился во время проверки. Откройте активную печать заново");
        await Task.Run(() => AtkExcel.Save(path, number, rows));
        // Only complete rows are cached, so incomplete rows are looked up again on the next
        // export.
        foreach (var row in rows.Where(r => !r.MissingDetails)) _products[row.Code] = row;
        return rows.Count(r => r.MissingDetails);
    }

    Task PrintAssigned()
    {
        var number = ConfirmedNumber();
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true) return Task.CompletedTask;
        var width = dialog.PrintableAreaWidth;
        var height = dialog.PrintableAreaHeight;
        var caption = new TextBlock { Text = ProcessNumberLabel + ":" + Environment.NewLine + number, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, FontSize = 12 };
        caption.Measure(new(width - 8, double.PositiveInfinity));
        // The side is capped at 128, fits the width and the height left under the caption, and
        // leaves 8 for the symbol's 4-unit margins. Example: a 200 by 150 area with a 32-high
        // caption gives min(128, 192, 110) = 110.
        var side = Math.Min(128, Math.Min(width - 8, height - caption.DesiredSize.Height - 8));
        if (side < 55) throw new InvalidOperationException("Документ слишком мал для матричного номера и подписи. Выбрана бумага меньшего размера");
        var page = new StackPanel { Width = width, Background = Brushes.White };
        page.Children.Add(CreateNumberSymbol(number, side));
        page.Children.Add(caption);
        // The page is never shown in a window, so it must be measured, arranged and laid out by
        // hand before PrintVisual renders it.
        page.Measure(new(width, height));
        page.Arrange(new(0, 0, width, page.DesiredSize.Height));
        page.UpdateLayout();
        dialog.PrintVisual(page, ProcessNumberLabel + ":" + Environment.NewLine + number);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds a square Data Matrix of the number at the given side with a 4-unit margin; it is
    /// static, so no workspace instance is needed.
    /// </summary>
    internal static MatrixBarcodeElement CreateNumberSymbol(string number, double side) => new(number, BarcodeFormat.DATA_MATRIX, false) { Width = side, Height = side, Margin = new(4) };

}
