/*
 * Lets the user pick a creatable document type, load one or two files for it, check and preview
 * them, then sign and send them through the client to create a document; a separate static helper
 * validates correction permit details into a keyed dictionary. The constructor fills the type
 * list, and each type change clears any loaded files. ChooseFile reads, size-checks and (for JSON)
 * parses a file, then stores its bytes. UpdateSendButton enables sending only when the needed
 * files are present and the confirmation box is ticked. SendButton_Click signs each file with the
 * certificate thumbprint, calls CreateDocumentAsync, stores the returned ID and closes the window
 * with a true result.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace ChestnyZnakCli;

public static class CorrectionPermitDocument
{
    /// <summary>
    /// Build accepts a type code only if it equals one of these Code values: 2, 1, 4 or 5.
    /// </summary>
    public static IReadOnlyList<CorrectionPermitType> Types { get; } =
    [
        new(2, "Ввод в оборот иностранных товаров"),
        new(1, "Внешнеторговый ввоз"),
        new(4, "Повторный ввод (без актуального кода проверки)"),
        new(5, "Повторный ввод (со статусом безынвойсовой товарной партии)"),
    ];

    /// <summary>
    /// Returns null when no type is given, so there is no permit section; otherwise it validates
    /// the input and returns three keyed fields, throwing InvalidOperationException with a
    /// user-facing message on any invalid value.
    /// </summary>
    public static Dictionary<string, object?>? Build(string? typeCode, string? number, DateTime? date)
    {
        if (string.IsNullOrWhiteSpace(typeCode)) return null;
        // For example, "3" parses but matches no listed code, so it throws; "abc" fails to parse
        // and throws the same error.
        if (!int.TryParse(typeCode, out var type) || Types.All(item => item.Code != type))
            throw new InvalidOperationException("Недопустимый тип разрешительного документа.");

        // A null or whitespace-only number becomes empty and is rejected.
        var requiredNumber = number?.Trim() ?? "";
        if (requiredNumber.Length == 0) throw new InvalidOperationException("Укажите номер разрешительного документа.");
        if (!date.HasValue) throw new InvalidOperationException("Укажите дату разрешительного документа.");
        // Type 4 accepts dates from 1900-01-01 and every other type from 2000-01-01; the upper
        // bound is today, and both sides compare dates only, so the time of day never matters.
        var minimumDate = type == 4 ? new DateTime(1900, 1, 1) : new DateTime(2000, 1, 1);
        if (date.Value.Date < minimumDate || date.Value.Date > DateTime.Today)
            throw new InvalidOperationException($"Дата разрешительного документа должна быть от {minimumDate:dd.MM.yyyy} до {DateTime.Today:dd.MM.yyyy}.");

        // The date is sent as dd.MM.yyyy text and the type as an integer.
        return new()
        {
            ["correct_doc_num"] = requiredNumber,
            ["correct_doc_date"] = date.Value.ToString("dd.MM.yyyy"),
            ["correct_doc_type"] = type,
        };
    }
}

public sealed record CorrectionPermitType(int Code, string Name);

public partial class CreateDocumentWindow : Window
{
    /// <summary>
    /// Limit for each chosen file, 20,000,000 bytes, checked before the file is read.
    /// </summary>
    const int MaximumDocumentBytes = 20_000_000;
    readonly TrueApiClient _client;
    readonly string _thumbprint, _productGroup;
    /// <summary>
    /// Main file bytes; null until a file is chosen and reset whenever the type changes.
    /// </summary>
    byte[]? _documentBytes;
    /// <summary>
    /// Second file bytes, required only for types where NeedsSecondDocument is true.
    /// </summary>
    byte[]? _secondDocumentBytes;
    /// <summary>
    /// Set only after a successful create, so a caller can read it once the dialog returns true.
    /// </summary>
    public string? CreatedDocumentId { get; private set; }

    public CreateDocumentWindow(TrueApiClient client, string thumbprint, string productGroup)
    {
        InitializeComponent();
        _client = client;
        _thumbprint = thumbprint;
        _productGroup = productGroup;
        // Lists every dictionary type that IsCreatable allows, each tagged with its expected
        // format and sorted by display name.
        TypeCombo.ItemsSource = ApiDictionaries.DocumentTypes
            .Where(pair => IsCreatable(pair.Key))
            .Select(pair => new CreateDocumentTypeItem(pair.Key, pair.Value, GetFormat(pair.Key)))
            .OrderBy(item => item.DisplayName)
            .ToList();
        // Selecting index 0 raises SelectionChanged, which shows the format text and sets the
        // second-file panel.
        if (TypeCombo.Items.Count > 0) TypeCombo.SelectedIndex = 0;
    }

    void ChooseFileButton_Click(object sender, RoutedEventArgs e) => ChooseFile(false);
    void ChooseSecondFileButton_Click(object sender, RoutedEventArgs e) => ChooseFile(true);

    void ChooseFile(bool second)
    {
        if (TypeCombo.SelectedItem is not CreateDocumentTypeItem item) return;
        // The file filter follows the format of the selected type, with JSON as the fallback.
        var dialog = new OpenFileDialog
        {
            Filter = item.Format switch
            {
                DocumentFormats.Excel => "Технический лист ИС МДЛП (*.xlsx)|*.xlsx",
                DocumentFormats.Xml => "Документы в формате XML (*.xml)|*.xml",
                _ => "Документы в формате JSON (*.json)|*.json",
            },
        };
        if (dialog.ShowDialog() != true) return;
        var file = new FileInfo(dialog.FileName);
        // Empty or oversized files are rejected before any bytes are read.
        if (file.Length <= 0 || file.Length > MaximumDocumentBytes)
        {
            MessageBox.Show(this, "Файл пустой или больше 20 МБ.", "Проверка файла");
            return;
        }
        var bytes = File.ReadAllBytes(dialog.FileName);
        if (item.Format == DocumentFormats.Json)
        {
            // JSON is parsed only to confirm it is well formed. On failure the buffer is zeroed
            // and the earlier selection stays in place.
            try { using var _ = JsonDocument.Parse(bytes); }
            catch (JsonException error)
            {
                MessageBox.Show(this, $"Файл не является корректным JSON: {error.Message}", "Проверка файла");
                Array.Clear(bytes);
                return;
            }
        }
        // Only the main file gets a preview and a size and SHA-256 line; the second file shows
        // just its path.
        if (second)
        {
            _secondDocumentBytes = bytes;
            SecondFilePathTextBox.Text = dialog.FileName;
        }
        else
        {
            _documentBytes = bytes;
            FilePathTextBox.Text = dialog.FileName;
            PreviewTextBox.Text = GetPreview(bytes, item.Format);
            FileInfoText.Text = $"Размер: {bytes.Length:N0} байт. SHA-256: {Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))}";
        }
        // Any newly chosen file clears the confirmation, so the user must confirm again what will
        // be sent.
        ConfirmCheckBox.IsChecked = false;
        UpdateSendButton();
    }

    async void SendButton_Click(object sender, RoutedEventArgs e)
    {
        // Returns silently unless a type is selected, a main file is loaded and the confirmation
        // box is ticked.
        if (TypeCombo.SelectedItem is not CreateDocumentTypeItem item || _documentBytes is null || ConfirmCheckBox.IsChecked != true) return;
        if (NeedsSecondDocument(item.Code) && _secondDocumentBytes is null)
        {
            MessageBox.Show(this, "Этот тип заявки требует выбрать тело акта и комплектовочную ведомость.", "Проверка файлов");
            return;
        }
        // No is the default button, so only an explicit Yes goes on to send.
        var confirmation = MessageBox.Show(
            this,
            $"Точно создать документ {item.Name} в группе товаров {ProductGroups.ToRu(_productGroup)}? Будет выполнен POST /api/v5/documents/create и LEGAL_DETAILS. Файл: {Path.GetFileName(FilePathTextBox.Text)}.",
            "Внимание", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (confirmation != MessageBoxResult.Yes) return;
        // Controls stay disabled during the await; success closes the window, while failure
        // re-enables them.
        SendButton.IsEnabled = false;
        ConfirmCheckBox.IsEnabled = false;
        try
        {
            // Each file is signed separately with the same thumbprint; the second signature is
            // null when there is no second file.
            var signature = Signing.SignBytes(_thumbprint, _documentBytes, true);
            var productDocumentSignature = _secondDocumentBytes is null ? null : Signing.SignBytes(_thumbprint, _secondDocumentBytes, true);
            var result = await _client.CreateDocumentAsync(_productGroup, item.Code, item.Format, _documentBytes, signature, _secondDocumentBytes, productDocumentSignature);
            CreatedDocumentId = result.DocumentId;
            MessageBox.Show(this, $"Документ создан. ID: {result.DocumentId}.", "Выполнено", MessageBoxButton.OK, MessageBoxImage.Information);
            // Setting DialogResult closes the window and reports success to the caller.
            DialogResult = true;
        }
        catch (Exception error)
        {
            MessageBox.Show(this, AppErrorLog.ForUser(error), "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            ConfirmCheckBox.IsEnabled = true;
            UpdateSendButton();
        }
    }

    void TypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (TypeCombo.SelectedItem is not CreateDocumentTypeItem item) return;
        SecondFilePanel.Visibility = NeedsSecondDocument(item.Code) ? Visibility.Visible : Visibility.Collapsed;
        // A new type may need a different format, so previously loaded files and their display are
        // discarded.
        _documentBytes = null; _secondDocumentBytes = null;
        FilePathTextBox.Text = ""; SecondFilePathTextBox.Text = ""; PreviewTextBox.Text = "";
        FileInfoText.Text = $"Формат: {FormatDisplay(item.Format)}";
        ConfirmCheckBox.IsChecked = false;
        UpdateSendButton();
    }

    void ConfirmCheckBox_Changed(object sender, RoutedEventArgs e) => UpdateSendButton();
    /// <summary>
    /// Send needs a main file and a ticked confirmation and, for types that need one, a second
    /// file; with no item selected, the second-file condition counts as met.
    /// </summary>
    void UpdateSendButton() => SendButton.IsEnabled = _documentBytes is not null && ConfirmCheckBox.IsChecked == true && (TypeCombo.SelectedItem is not CreateDocumentTypeItem item || !NeedsSecondDocument(item.Code) || _secondDocumentBytes is not null);

    static bool NeedsSecondDocument(string code) => code is "103" or "104" or "105" or "106";

    /// <summary>
    /// Codes ending in "_XML" map to XML, codes ending in "_EXCEL" or codes 102–106 map to Excel,
    /// and everything else maps to JSON; for example, "103" is Excel and also needs a second file,
    /// while "102" is Excel with one file.
    /// </summary>
    static string GetFormat(string code)
        => code.EndsWith("_XML", StringComparison.Ordinal) ? DocumentFormats.Xml
        : code.EndsWith("_EXCEL", StringComparison.Ordinal) || code is "102" or "103" or "104" or "105" or "106" ? DocumentFormats.Excel
        : DocumentFormats.Json;

    /// <summary>
    /// JSON is shown as "JSON", XML and Excel as their constant values, and any other format as
    /// given.
    /// </summary>
    static string FormatDisplay(string format) => format switch
    {
        DocumentFormats.Json => "JSON",
        DocumentFormats.Xml => DocumentFormats.Xml,
        DocumentFormats.Excel => DocumentFormats.Excel,
        _ => format,
    };

    /// <summary>
    /// Listed codes return false and are left out of the type list.
    /// </summary>
    static bool IsCreatable(string code) => code is not (
        "15" or "17" // Получение УПД/товарного чека — сервер вернёт ошибку создания документа.
        or "124" // Разрешительный документ указывается прямо в заявке на выпуск кодов.
        or "107"
        or "401"); // Документы с типом 401 формируются отдельной процедурой выпуска кодов.
    static string GetPreview(byte[] bytes, string format)
    {
        // Предпросмотр ограничен, чтобы окно оставалось отзывчивым;
        // отправляется при этом весь файл.
        const int maximumPreviewBytes = 1_000_000;
        // At most 1,000,000 bytes are decoded as UTF-8 for display.
        var length = Math.Min(bytes.Length, maximumPreviewBytes);
        var text = System.Text.Encoding.UTF8.GetString(bytes, 0, length);
        // JSON is pretty-printed only when the whole file fits the limit; if reformatting fails,
        // the raw text is kept.
        if (format == DocumentFormats.Json && bytes.Length <= maximumPreviewBytes)
        {
            try
            {
                using var document = JsonDocument.Parse(bytes);
                text = JsonSerializer.Serialize(document.RootElement, new JsonSerializerOptions { WriteIndented = true });
            }
            catch (JsonException) { }
        }
        return text + (bytes.Length > maximumPreviewBytes ? "\n…\n[Предпросмотр сокращён; будет отправлен весь файл.]" : "");
    }
}

/// <summary>
/// Type list entry; DisplayName appends "JSON" for JSON and the Format value otherwise, after a " ·
/// " separator.
/// </summary>
public record CreateDocumentTypeItem(string Code, string Name, string Format)
{
    public string DisplayName => $"{Name} · {(Format == DocumentFormats.Json ? "JSON" : Format)}";
}
