/*
 * Page for accepting goods from an EAEU card, built on the PackagingEditor panel. LoadCardsAsync
 * fills the combo box with incoming documents whose type is one of EaeuAcceptance.SourceTypes.
 * OpenCardAsync reads the selected card's JSON and its codes, builds an EaeuAcceptance, fills
 * missing TN VED codes from the national catalog, rebuilds the columns for the group and binds the
 * rows. After that, Enter in the scan box passes each code to the acceptance. SendAsync builds the
 * JSON, asks for confirmation, signs and creates the document, polls its status and then marks the
 * rows. _acceptance and _sentId are the state these steps share: nothing scans or sends until a
 * card is open, and a card is sent at most once until another is opened.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace ChestnyZnakCli;

/// <summary>
/// Acceptance of goods from the EAEU (the wizard's receipt operation): the incoming EAEU cards of
/// the group, one card opened as <see cref="EaeuAcceptance"/>, its positions checked off by scan,
/// their details completed, and the acceptance document signed and sent.
/// </summary>
public sealed class EaeuReceiptPage : PackagingEditor
{
    /// <summary>The document type of the acceptance that answers an incoming EAEU card.</summary>
    const string DocumentType = "EAEU_APPROVE_GOODS";

    readonly TrueApiClient _client;
    /// <summary>
    /// Optional. When it is null, FillTnvedAsync fills nothing.
    /// </summary>
    readonly NationalCatalogClient? _catalog;
    /// <summary>
    /// _group picks the group-specific columns and goes into every True API call; _inn filters the
    /// document list and is passed to the acceptance.
    /// </summary>
    readonly string _thumbprint, _group, _inn;
    readonly ComboBox _cards = new() { MinWidth = 520, HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 0, 0, 8) };
    readonly TextBox _scan = new() { Width = 520, HorizontalAlignment = HorizontalAlignment.Left };
    readonly TextBlock _scanResult = new() { Margin = new(0, 4, 0, 8), FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
    readonly DataGrid _grid = new()
    {
        AutoGenerateColumns = false,
        CanUserAddRows = false,
        CanUserDeleteRows = false,
        HeadersVisibility = DataGridHeadersVisibility.Column,
        MaxHeight = 420,
        Margin = new(0, 0, 0, 8),
    };
    readonly TextBox _number = new() { Width = 260, HorizontalAlignment = HorizontalAlignment.Left };
    /// <summary>
    /// Both pickers start at today. If the user clears one, SendAsync passes DateTime.MinValue to
    /// Build.
    /// </summary>
    readonly DatePicker _documentDate = new() { Width = 160, HorizontalAlignment = HorizontalAlignment.Left, SelectedDate = DateTime.Today };
    readonly DatePicker _acceptedDate = new() { Width = 160, HorizontalAlignment = HorizontalAlignment.Left, SelectedDate = DateTime.Today };
    /// <summary>
    /// When checked, the confirmation counts every row as accepted and a successful send marks
    /// every row accepted, scanned or not.
    /// </summary>
    readonly CheckBox _withoutScan = new() { Content = "Принять без сканирования", Margin = new(0, 8, 0, 0) };
    readonly CheckBox _partial = new() { Content = "Частичная приёмка: неотсканированные позиции не принимаются", Margin = new(0, 4, 0, 0) };
    /// <summary>
    /// The open card. It stays null until OpenCardAsync succeeds, and the scan box ignores Enter
    /// while it is null.
    /// </summary>
    EaeuAcceptance? _acceptance;
    /// <summary>
    /// Id of the document already created for the current card. Opening a card resets it, and while
    /// it is set SendAsync refuses to run.
    /// </summary>
    string? _sentId;

    /// <summary>
    /// Wraps a document so the combo box shows its ToString text: number, date, sender and status.
    /// </summary>
    sealed record CardItem(TrueApiDocument Document)
    {
        public override string ToString() => $"{Document.Number} от {Document.DocDateDisplay} — {Document.SenderDisplay} ({Document.StatusDisplay})";
    }

    public EaeuReceiptPage(TrueApiClient client, string thumbprint, string group, string inn, NationalCatalogClient? catalog = null)
    {
        _client = client; _thumbprint = thumbprint; _group = group; _inn = inn; _catalog = catalog;
        Panel.Children.Add(new TextBlock { Text = "Приёмка товаров из ЕАЭС", FontSize = 18, FontWeight = FontWeights.SemiBold });
        Label(ProductGroups.ToRu(group));
        // Only a notice is added here; the card can still be loaded and opened for viewing.
        if (!EaeuAcceptance.CanSubmit(group)) Label("Для этой товарной группы приёмка из ЕАЭС недоступна: карточки можно только просмотреть.");
        var cards = Toolbar();
        ActionButton(cards, "Загрузить входящие карточки", LoadCardsAsync);
        ActionButton(cards, "Открыть карточку", OpenCardAsync);
        Panel.Children.Add(_cards);

        Label("Сканирование: код единицы или упаковки, затем Enter");
        Panel.Children.Add(_scan);
        Panel.Children.Add(_scanResult);
        _scan.SetResourceReference(FontFamilyProperty, "MonoFont");
        _scan.KeyDown += (_, e) =>
        {
            // Reacts only to Enter, and only once a card is open.
            if (e.Key != Key.Enter || _acceptance is null) return;
            // Marks the key handled so Enter goes no further, for example to a default button.
            e.Handled = true;
            _scanResult.Text = _acceptance.Scan(_scan.Text);
            // Selects the scanned text so the next scan replaces it instead of being appended.
            _scan.SelectAll();
            Refresh();
        };
        Panel.Children.Add(_grid);

        Label("Номер документа приёмки");
        Panel.Children.Add(_number);
        Label("Дата документа приёмки");
        Panel.Children.Add(_documentDate);
        Label("Дата приёмки товара");
        Panel.Children.Add(_acceptedDate);
        Panel.Children.Add(_withoutScan);
        Panel.Children.Add(_partial);

        var tools = Toolbar();
        ActionButton(tools, "Сбросить сканирование", () =>
        {
            _acceptance?.ResetScans();
            _scanResult.Text = "";
            Refresh();
            return Task.CompletedTask;
        });
        // Clears any style set directly on the send button, which sets it apart from the other
        // toolbar buttons.
        ActionButton(tools, ProcessSend, SendAsync).ClearValue(FrameworkElement.StyleProperty);
        // Added last, so status messages appear below the send toolbar.
        Panel.Children.Add(Result);
    }

    async Task LoadCardsAsync()
    {
        Result.Text = "Загружаю входящие документы …";
        // One page of at most 100 documents is read, so only cards on that page can appear in the
        // list.
        var page = await _client.GetDocumentsPageAsync(_group, _inn, false, pageSize: 100);
        var cards = page.Results.Where(document => EaeuAcceptance.SourceTypes.Contains(document.Type)).Select(document => new CardItem(document)).ToList();
        _cards.ItemsSource = cards;
        // Selects the first card, or nothing (-1) when the list is empty.
        _cards.SelectedIndex = cards.Count > 0 ? 0 : -1;
        Result.Text = cards.Count > 0 ? $"Входящих карточек ЕАЭС: {cards.Count}" : "Входящих карточек ЕАЭС нет";
    }

    async Task OpenCardAsync()
    {
        // Needs a selected CardItem whose document has a non-blank number; otherwise it throws
        // before any request is made.
        if (_cards.SelectedItem is not CardItem { Document: var document } || string.IsNullOrWhiteSpace(document.Number))
            throw new InvalidOperationException("Выберите карточку ЕАЭС");
        Result.Text = "Загружаю карточку " + document.Number + " …";
        var raw = await _client.GetDocumentInfoJsonAsync(document.Number, _group);
        // A card with no code list gets an empty one, so EaeuAcceptance always receives a list.
        var codes = (await _client.GetDocumentCodesAsync(document.Number, _group)).CisList ?? [];
        var acceptance = new EaeuAcceptance(document, raw, _group, _inn, codes);
        // Replacing the acceptance also clears _sentId and the last scan message, so a newly
        // opened card can be sent.
        _acceptance = acceptance;
        _sentId = null;
        _scanResult.Text = "";
        // TN VED is filled before the columns are built and the rows bound, so the grid shows
        // filled values the first time it draws.
        var filled = await FillTnvedAsync(acceptance);
        BuildColumns();
        _grid.ItemsSource = acceptance.Rows;
        Refresh();
        // Top-level rows are those with no Parent. For example, 11 positions of which one has no
        // parent reads "позиций 11, верхнего уровня 1".
        Result.Text = $"Карточка {acceptance.DocumentId}: позиций {acceptance.Rows.Count}, верхнего уровня {acceptance.Rows.Count(r => r.Parent is null)}"
            + (filled > 0 ? $"; ТН ВЭД из Национального каталога подставлен в {filled}" : "");
    }

    /// <summary>
    /// Units whose card gives no ten-digit TN VED take the one of their GTIN's catalog card, when
    /// the catalog is at hand. Returns how many rows were filled.
    /// </summary>
    async Task<int> FillTnvedAsync(EaeuAcceptance acceptance)
    {
        // Picks unit rows whose TN VED is not exactly ten ASCII digits and whose code has at least
        // 16 characters, so the 14-character GTIN cut below fits.
        var missing = acceptance.Rows.Where(r => !r.IsPackage && !(r.Tnved.Length == 10 && r.Tnved.All(char.IsAsciiDigit)) && r.Code.Length >= 16).ToList();
        // With no catalog or nothing to fill, it returns 0 without a request.
        if (_catalog is null || missing.Count == 0) return 0;
        // The GTIN is the 14 characters after the code's first two; for example,
        // "0104601234567890…" gives "04601234567890". Distinct asks about each GTIN once.
        var cards = (await _catalog.GetProductInfoAsync(missing.Select(r => r.Code.Substring(2, 14)).Distinct(StringComparer.Ordinal).ToList()))
            .Where(card => card.Tnved10 is not null && card.Gtin is not null)
            .GroupBy(card => LabelCatalogData.NormalizeGtin(card.Gtin!))
            .ToDictionary(cards => cards.Key, cards => cards.First().Tnved10!, StringComparer.Ordinal);
        // Cards without TN VED or GTIN are dropped. When several cards share a normalized GTIN,
        // the first one's TN VED wins.
        var filled = 0;
        foreach (var row in missing)
            if (cards.TryGetValue(row.Code.Substring(2, 14), out var tnved)) { row.Tnved = tnved; filled++; }
        return filled;
    }

    async Task SendAsync()
    {
        var acceptance = _acceptance ?? throw new InvalidOperationException("Откройте карточку ЕАЭС");
        // A card answered once is not answered again from this page.
        if (_sentId is not null) throw new InvalidOperationException("По этой карточке уже отправлен документ " + _sentId);
        // Commits the cell still being edited so Build reads the typed value.
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
        var body = acceptance.Build(_number.Text, _documentDate.SelectedDate ?? DateTime.MinValue, _acceptedDate.SelectedDate ?? DateTime.MinValue,
            _withoutScan.IsChecked == true, _partial.IsChecked == true);
        // These same UTF-8 bytes are signed and sent, so the signature covers exactly the body
        // that is sent.
        var document = Encoding.UTF8.GetBytes(body.ToJsonString());
        // Without scanning every row counts as accepted; otherwise only the scanned ones.
        var accepted = _withoutScan.IsChecked == true ? acceptance.Rows.Count : acceptance.Scanned;
        // No is the default answer. Any answer but Yes returns before signing.
        if (MessageBox.Show(OwnerWindow, $"Приёмка по карточке {acceptance.DocumentId}\nПринимается позиций: {accepted} из {acceptance.Rows.Count}\n\nПодписать и отправить?",
                "Подтвердите отправку документа", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        var signature = await Signing.SignBytesAsync(_thumbprint, document, true);
        Result.Text = "Отправляю документ приёмки …";
        var created = await _client.CreateDocumentAsync(_group, DocumentType, DocumentFormats.Json, document, signature);
        // Stored right after creation and before polling, so even if polling fails or the page
        // closes, this card cannot be sent twice from here.
        _sentId = created.DocumentId;
        Result.Text = "Создан документ: " + created.DocumentId;
        // The status is read once straight away, so an already final result skips the loop.
        var result = DocumentProcessingResult.Parse(await _client.GetDocumentStatusJsonAsync(created.DocumentId, _group));
        // Polls every 5 seconds until a final status, stopping once the page is unloaded.
        while (!result.Final && IsLoaded)
        {
            Result.Text = "ИД: " + created.DocumentId + Environment.NewLine + result.Description;
            await Task.Delay(TimeSpan.FromSeconds(5));
            // Checked again after the wait, so a page unloaded during the delay sends no further
            // request.
            if (!IsLoaded) return;
            result = DocumentProcessingResult.Parse(await _client.GetDocumentStatusJsonAsync(created.DocumentId, _group));
        }
        Result.Text = "ИД: " + created.DocumentId + Environment.NewLine + result.Description;
        // On failure the rows keep their statuses.
        if (!result.Success) return;
        // Rows the document accepted are marked accepted; with a partial acceptance the unscanned
        // ones went out as not accepted.
        foreach (var row in acceptance.Rows)
            row.ApiStatus = _withoutScan.IsChecked == true || row.Scanned ? EaeuStatus.Accepted : EaeuStatus.Rejected;
        Refresh();
    }

    void Refresh()
    {
        // A cell still in edit would refuse the refresh.
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
        // Re-reads every bound row so changes made by scans, resets and status updates appear.
        _grid.Items.Refresh();
        // Statistics go into the tooltip, leaving the visible text for the last scan message.
        if (_acceptance is { } acceptance)
            _scanResult.ToolTip = $"Отсканировано позиций: {acceptance.Scanned} из {acceptance.Rows.Count}; повторов: {acceptance.Duplicates}; чужих кодов: {acceptance.Unexpected.Count}";
    }

    /// <summary>
    /// The table's columns: the position and what every group's acceptance asks for, then the
    /// fields only the card's group checks.
    /// </summary>
    void BuildColumns()
    {
        var group = _group;
        // Cleared first, so opening another card does not add the columns a second time.
        _grid.Columns.Clear();
        Text("Позиция", nameof(EaeuAcceptance.Row.Position), 90, true);
        Text("Код", nameof(EaeuAcceptance.Row.Code), 260, true);
        Text("Скан", nameof(EaeuAcceptance.Row.Match), 110, true);
        Text("ТН ВЭД ЕАЭС", nameof(EaeuAcceptance.Row.Tnved), 110);
        Text("Дата производства", nameof(EaeuAcceptance.Row.Production), 110);
        Text("Годен до", nameof(EaeuAcceptance.Row.Expiration), 110);
        // Choices are the three permit kinds; the selection is written to PermitType when the cell
        // edit is committed.
        _grid.Columns.Add(new DataGridComboBoxColumn
        {
            Header = "Вид разрешительного документа",
            ItemsSource = new[] { EaeuPermitType.Preliminary, EaeuPermitType.Instruction, EaeuPermitType.Previous },
            SelectedItemBinding = new Binding(nameof(EaeuAcceptance.Row.PermitType)),
            Width = 150,
        });
        Text("Номер документа", nameof(EaeuAcceptance.Row.PermitNumber), 150);
        Text("Дата документа", nameof(EaeuAcceptance.Row.PermitDate), 100);
        Check("Указан изготовителем", nameof(EaeuAcceptance.Row.PermitAlreadyProvided));
        Check("Весовой", nameof(EaeuAcceptance.Row.VariableWeight));
        Text("Вес, г", nameof(EaeuAcceptance.Row.Weight), 80);
        Check("Ветконтроль", nameof(EaeuAcceptance.Row.VeterinaryControl));
        Text("Вид использования", nameof(EaeuAcceptance.Row.Veterinary), 140);
        Check("Подконтрольное сырьё", nameof(EaeuAcceptance.Row.ControlledRawMaterial));
        Text("Производитель сырья", nameof(EaeuAcceptance.Row.Plant), 140);
        // Group-specific fields follow. A group can match several lines; Wheelchairs, for example,
        // gets shelf life, batch, lot and factory serial.
        if (group is ProductGroup.Autofluids or ProductGroup.Softdrinks) Text("Акциз, количество", nameof(EaeuAcceptance.Row.Excise), 110);
        if (group == ProductGroup.Perfumery) Text("Объём, %", nameof(EaeuAcceptance.Row.Alcohol), 80);
        if (group is ProductGroup.Perfumery or ProductGroup.Toys or ProductGroup.Wheelchairs) Check("Есть срок годности", nameof(EaeuAcceptance.Row.HasShelfLife));
        if (group is ProductGroup.Vetpharma or ProductGroup.Wheelchairs) Text("Серия", nameof(EaeuAcceptance.Row.Batch), 110);
        if (group is ProductGroup.Wheelchairs or ProductGroup.Milk) Text("Партия", nameof(EaeuAcceptance.Row.Lot), 110);
        if (group == ProductGroup.Wheelchairs) Text("Заводской номер", nameof(EaeuAcceptance.Row.FactorySerial), 120);
        if (group == ProductGroup.Milk) Check("Короткий срок годности", nameof(EaeuAcceptance.Row.ShortLife));
        if (group == ProductGroup.Radio) Check("Гарантия", nameof(EaeuAcceptance.Row.Warranty));
        if (group == ProductGroup.Gadgets)
        {
            Check("Иностранная карточка", nameof(EaeuAcceptance.Row.ForeignCard));
            Text("ОКПД2", nameof(EaeuAcceptance.Row.Okpd), 90);
            Text("IMEI (по строкам)", nameof(EaeuAcceptance.Row.Imei), 150);
            Text("Серийные номера (по строкам)", nameof(EaeuAcceptance.Row.DeviceSerials), 170);
        }
        // Status comes last and is read-only; SendAsync sets it after a successful send.
        Text("Статус", nameof(EaeuAcceptance.Row.ApiStatus), 130, true);

        // Text columns write back when the cell edit is committed. Check columns below use
        // PropertyChanged, so a click reaches the row straight away.
        void Text(string header, string path, double width, bool readOnly = false) =>
            _grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path), Width = width, IsReadOnly = readOnly });
        void Check(string header, string path) =>
            _grid.Columns.Add(new DataGridCheckBoxColumn { Header = header, Binding = new Binding(path) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged } });
    }
}
