/*
 * Runs a dialog that applies one upload operation to an XML file, for a new document or for an
 * existing one. The constructor builds the operation list depending on whether a document was
 * passed. Choosing a file checks its size and that it parses as XML, then stores the bytes. The
 * execute button is enabled only while bytes are loaded and the confirmation box is ticked. On
 * success the returned identifier is kept in ResultId and the dialog closes with a true result.
 */
using Microsoft.Win32;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;

namespace ChestnyZnakCli;

/// <summary>
/// NeedsAnnulId marks operations that need an annulment identifier typed by the user; only the
/// annul-via-updated-waybill entry sets it.
/// </summary>
public record EdoXmlOperation(string Code, string Name, bool NeedsAnnulId = false);

public partial class EdoXmlActionWindow : Window
{
    private readonly TrueApiClient _client;
    private readonly string _thumbprint;
    private readonly EdoDocumentItem? _document;
    /// <summary>
    /// Raw bytes of the last file that parsed as XML; null until then, and its presence is one of
    /// the two conditions that enable the execute button.
    /// </summary>
    private byte[]? _xml;

    /// <summary>
    /// Set only after a successful upload, just before the dialog closes with a true result.
    /// </summary>
    public string? ResultId { get; private set; }

    public EdoXmlActionWindow(TrueApiClient client, string thumbprint, EdoDocumentItem? document)
    {
        InitializeComponent();
        _client = client;
        _thumbprint = thumbprint;
        _document = document;
        WarningText.Text = document is null
            ? "Эдо Lite: передача документа подписывается КЭП организации. Платные функции УСО не выполняются."
            : $"Операция будет выполнена для документа {document.Number}.";
        // A null document means no existing document is targeted, so only creation and preparation
        // operations are offered.
        OperationCombo.ItemsSource = document is null
            ? NewDocumentOperations()
            : DocumentOperations(document);
        // Preselects the first operation whenever the list has any items.
        if (OperationCombo.Items.Count > 0)
            OperationCombo.SelectedIndex = 0;
    }

    private static List<EdoXmlOperation> NewDocumentOperations() =>
    [
        new(EdoDocumentOperations.CreateDespatchAdviceShipped, "DESPATCHADVICE, зафиксированный по факту"),
        new(EdoDocumentOperations.CreateDespatchAdviceNotShipped, "DESPATCHADVICE, еще не передан"),
        new(EdoDocumentOperations.PrepareReceiptWaybill, "Входящая накладная готовой структуры"),
        new(EdoDocumentOperations.SendPrepareReceipt, "Передать подготовленную входящую накладную")
    ];

    /// <summary>
    /// Incoming documents get five receipt actions plus the two annulment entries; outgoing
    /// documents get only the two annulment entries. For both annulment entries the code sent to
    /// the server is the constant followed by a space and the direction word.
    /// </summary>
    private static List<EdoXmlOperation> DocumentOperations(EdoDocumentItem document)
    {
        var kind = document.IsIncoming ? "входящего" : "исходящего";
        var items = new List<EdoXmlOperation>();
        if (document.IsIncoming)
        {
            items.Add(new(EdoDocumentOperations.ReceiptAccepted, "Подтвердить приемку"));
            items.Add(new(EdoDocumentOperations.ReceiptRejected, "Оформить отказ"));
            items.Add(new(EdoDocumentOperations.ReceiptAnnulmentRequest, "Заявить об аннулировании"));
            items.Add(new(EdoDocumentOperations.ReceiptAwaiting, "Подготовить к отправке"));
            items.Add(new(EdoDocumentOperations.PrepareReceiptWaybillForDocument, "Подготовить обновленную входящую накладную"));
        }

        items.Add(new(EdoDocumentOperations.OutgoingAnnulmentRequest + " " + kind, "Запросить аннулирование"));
        items.Add(new(EdoDocumentOperations.OutgoingAnnulmentViaWaybill + " " + kind, "Аннулировать через обновленную накладную", true));
        return items;
    }

    private void ChooseFileButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "EDO XML|*.xml;*.sig;*.sigr;*.bin|Все файлы|*.*" };
        if (dialog.ShowDialog() != true) return;
        var info = new FileInfo(dialog.FileName);
        // Rejects empty files and anything over 20,000,000 bytes before the whole file is read
        // into memory.
        if (info.Length <= 0 || info.Length > 20_000_000)
        {
            MessageBox.Show(this, "Размер файла должен быть от 1 байта до 20 МБ.", "Маркировка");
            return;
        }
        var bytes = File.ReadAllBytes(dialog.FileName);
        try
        {
            // Parsing only validates the content and fills the preview; the stored and uploaded
            // bytes are the original file, not the reformatted text.
            using var reader = new MemoryStream(bytes, writable: false);
            PreviewTextBox.Text = XDocument.Load(reader).ToString();
        }
        catch (Exception ex)
        {
            // The rejected buffer is zeroed before it is dropped, and any previously loaded file
            // stays in place.
            Array.Clear(bytes);
            MessageBox.Show(this, "Файл не является корректным XML: " + ex.Message, "Маркировка");
            return;
        }
        _xml = bytes;
        FilePathTextBox.Text = dialog.FileName;
        FileInfoText.Text = $"Размер: {bytes.Length:N0} байт; SHA-256: {Convert.ToHexString(SHA256.HashData(bytes))}";
        // A newly loaded file clears the confirmation, so the user must confirm again for this
        // content.
        ConfirmCheckBox.IsChecked = false;
        UpdateButton();
    }

    private async void ExecuteButton_Click(object sender, RoutedEventArgs e)
    {
        if (_xml is null || OperationCombo.SelectedItem is not EdoXmlOperation operation || ConfirmCheckBox.IsChecked != true) return;
        if (operation.NeedsAnnulId && string.IsNullOrWhiteSpace(AnnulIdTextBox.Text))
        {
            MessageBox.Show(this, "Укажите идентификатор аннулирования.", "Маркировка");
            return;
        }
        // Operations on an existing document are always signed; for a new document a signature is
        // made only when the send-now box is ticked, otherwise null is passed.
        var signDocument = _document is not null || SendNowCheckBox.IsChecked == true;
        var answer = MessageBox.Show(this, $"Выполнить операцию «{operation.Name}»?",
            "Подтверждение", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (answer != MessageBoxResult.Yes) return;
        ExecuteButton.IsEnabled = false;
        try
        {
            // The detached signature leaves the XML bytes unchanged, so the same bytes are
            // uploaded next to it.
            var signature = signDocument ? Signing.SignBytes(_thumbprint, _xml, detached: true) : null;
            // The annulment identifier is trimmed and passed only for operations that need it; the
            // document id is null for new documents.
            var id = await _client.UploadEdoXmlAsync(operation.Code, _xml, Path.GetFileName(FilePathTextBox.Text),
                signature, _document?.Id, operation.NeedsAnnulId ? AnnulIdTextBox.Text.Trim() : null);
            ResultId = id;
            MessageBox.Show(this, "Операция выполнена. Идентификатор: " + ResultId, "Готово");
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, AppErrorLog.ForUser(ex), "Ошибка операции с документом", MessageBoxButton.OK, MessageBoxImage.Error);
            // After a failure the button state is recomputed, so the user can retry with the same
            // file.
            UpdateButton();
        }
    }

    private void OperationCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var selected = OperationCombo.SelectedItem as EdoXmlOperation;
        var needsAnnul = selected?.NeedsAnnulId == true;
        AnnulIdPanel.Visibility = needsAnnul ? Visibility.Visible : Visibility.Collapsed;
        // The send-now option is shown only for new documents, because existing-document
        // operations always sign.
        SendNowCheckBox.Visibility = _document is null ? Visibility.Visible : Visibility.Collapsed;
    }
    private void ConfirmChanged(object sender, RoutedEventArgs e) => UpdateButton();
    private void UpdateButton() => ExecuteButton.IsEnabled = _xml is not null && ConfirmCheckBox.IsChecked == true;
}
